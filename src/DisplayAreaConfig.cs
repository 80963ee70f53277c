/*
 * Holds the settings for one rectangular display area: an index, a title, an integer kind,
 * position and size, and two Android colors, each field read and written through its own get/set
 * pair. The right and bottom edges are computed on each call rather than stored, so they follow
 * any later change to position or size. A new instance starts with index 1, and every other field
 * keeps its type's default.
 */
using Android.Graphics;

namespace AppLib
{
    class DisplayAreaConfig
    {
        private int index;
        private string title;

        /// <summary>
        /// The setter stores any int; no range is checked here.
        /// </summary>
        private int kind;
        private int left;
        private int top;
        private int width;
        private int height;

        private Color firstColor;
        private Color secondColor;

        public int GetIndex()
        {
            return index;
        }

        public void SetIndex(int value)
        {
            index = value;
        }

        public string GetTitle()
        {
            return title;
        }

        public void SetTitle(string value)
        {
            title = value;
        }

        public int GetKind()
        {
            return kind;
        }

        public void SetKind(int value)
        {
            kind = value;
        }

        public int GetLeft()
        {
            return left;
        }

        public void SetLeft(int value)
        {
            left = value;
        }

        public int GetTop()
        {
            return top;
        }

        public void SetTop(int value)
        {
            top = value;
        }

        public int GetWidth()
        {
            return width;
        }

        public void SetWidth(int value)
        {
            width = value;
        }

        public int GetHeight()
        {
            return height;
        }

        public void SetHeight(int value)
        {
            height = value;
        }

        public Color GetFirstColor()
        {
            return firstColor;
        }

        public void SetFirstColor(Color value)
        {
            firstColor = value;
        }

        public Color GetSecondColor()
        {
            return secondColor;
        }

        public void SetSecondColor(Color value)
        {
            secondColor = value;
        }

        /// <summary>
        /// For example, left 10 and width 50 give 60; a negative width puts this edge left of the
        /// left edge.
        /// </summary>
        public int GetRight()
        {
            return GetLeft() + GetWidth();
        }

        /// <summary>
        /// For example, top 20 and height 30 give 50.
        /// </summary>
        public int GetBottom()
        {
            return GetTop() + GetHeight();
        }

        /// <summary>
        /// Sets index to 1 so a fresh instance does not report the default zero.
        /// </summary>
        public DisplayAreaConfig()
        {
            SetIndex(1);
        }
    }
}
