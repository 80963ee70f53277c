using Android.Graphics;

namespace AppLib
{
    /// <summary>
    /// Look of a text-as-image tile. Rendering mode 1 (a stretched background drawable) is the
    /// default; mode 2 fills the background colour and mode 3 tiles the drawable inside a border.
    /// </summary>
    public class TipTileTheme
    {
        /// <summary>
        /// No setter checks its value. Any rendering mode and any margin, negative ones included,
        /// are stored as given.
        /// </summary>
        private int renderingMode;
        private string displayText;
        private Color fontColor;
        private Color backgroundColor;
        private int thinBackgroundDrawable;

        private int leftMargin;
        private int topMargin;
        private int rightMargin;
        private int bottomMargin;

        public int GetRenderingMode()
        {
            return renderingMode;
        }

        public void SetRenderingMode(int value)
        {
            renderingMode = value;
        }

        public string GetDisplayText()
        {
            return displayText;
        }

        public void SetDisplayText(string value)
        {
            displayText = value;
        }

        public Color GetFontColor()
        {
            return fontColor;
        }

        public void SetFontColor(Color value)
        {
            fontColor = value;
        }

        public Color GetBackgroundColor()
        {
            return backgroundColor;
        }

        public void SetBackgroundColor(Color value)
        {
            backgroundColor = value;
        }

        public int GetThinBackgroundDrawable()
        {
            return thinBackgroundDrawable;
        }

        public void SetThinBackgroundDrawable(int value)
        {
            thinBackgroundDrawable = value;
        }

        public void SetLeftMargin(int value)
        {
            leftMargin = value;
        }

        public void SetTopMargin(int value)
        {
            topMargin = value;
        }

        public void SetRightMargin(int value)
        {
            rightMargin = value;
        }

        public void SetBottomMargin(int value)
        {
            bottomMargin = value;
        }

        /// <summary>
        /// Left plus right margin, e.g. 40 and 40 give 80.
        /// </summary>
        public int GetHorizontalMargin()
        {
            // Only this total and GetVerticalMargin use the right and bottom margins. Nothing
            // returns them singly.
            return leftMargin + rightMargin;
        }

        /// <summary>
        /// Top plus bottom margin.
        /// </summary>
        public int GetVerticalMargin()
        {
            return topMargin + bottomMargin;
        }

        /// <summary>
        /// The text starts at the left margin itself, e.g. a left margin of 40 places the text at
        /// 40.
        /// </summary>
        public int GetTextLeftMargin()
        {
            return leftMargin;
        }

        public int GetTextTopMargin()
        {
            return topMargin;
        }

        /// <summary>
        /// Only the mode is given a value. The text stays null, the colours stay default(Color)
        /// with every channel 0 (alpha 0 included), and the margins and drawable stay 0.
        /// </summary>
        public TipTileTheme()
        {
            SetRenderingMode(1);
        }
    }
}
