using Android.Graphics;

namespace AppLib
{
    /// <summary>
    /// Settings for one screen area. Only index has a set default; everything else starts at zero,
    /// null or the default Color until a setter runs. No setter checks its value, so negative sizes
    /// are kept as given.
    /// </summary>
    class DisplayAreaConfig
    {
        private int index;
        private string title;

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

        public void SetIndex(int e)
        {
            index = e;
        }

        public string GetTitle()
        {
            return title;
        }

        public void SetTitle(string e)
        {
            title = e;
        }

        public int GetKind()
        {
            return kind;
        }

        public void SetKind(int e)
        {
            kind = e;
        }

        public int GetLeft()
        {
            return left;
        }

        public void SetLeft(int e)
        {
            left = e;
        }

        public int GetTop()
        {
            return top;
        }

        public void SetTop(int e)
        {
            top = e;
        }

        public int GetWidth()
        {
            return width;
        }

        public void SetWidth(int e)
        {
            width = e;
        }

        public int GetHeight()
        {
            return height;
        }

        public void SetHeight(int e)
        {
            height = e;
        }

        public Color GetFirstColor()
        {
            return firstColor;
        }

        public void SetFirstColor(Color e)
        {
            firstColor = e;
        }

        public Color GetSecondColor()
        {
            return secondColor;
        }

        public void SetSecondColor(Color e)
        {
            secondColor = e;
        }

        /// <summary>
        /// Right edge is one past the last column, e.g. left 10 and width 30 give 40. Plain int
        /// addition, so very large values wrap.
        /// </summary>
        public int GetRight()
        {
            return GetLeft() + GetWidth();
        }

        /// <summary>
        /// Bottom edge follows the same rule, e.g. top 5 and height 20 give 25.
        /// </summary>
        public int GetBottom()
        {
            return GetTop() + GetHeight();
        }

        /// <summary>
        /// Index counts from 1, so a new area starts at 1 rather than 0.
        /// </summary>
        public DisplayAreaConfig()
        {
            SetIndex(1);
        }
    }
}
