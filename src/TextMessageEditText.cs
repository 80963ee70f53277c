using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Views.InputMethods;


namespace AppLib
{
    /// <summary>
    /// This EditText tells Screen when the soft keypad goes up or down. Screen must be set once the
    /// view has a parent, or these callbacks throw.
    /// </summary>
    public class TextMessageEditText : EditText
    {
        /// <summary>
        /// Gets or sets the screen notified when the keypad goes up or down.
        /// </summary>
        public TextMessageBase Screen { get; set; }

        /// <summary>
        /// Custom control constructor with Context as argument.
        /// </summary>
        /// <param name="context">The context.</param>
        public TextMessageEditText(Context context)
            : base(context)
        {
        }

        /// <summary>
        /// Custom control constructor with Context and AttributeSet as arguments.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="attrs">The attrs.</param>
        public TextMessageEditText(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        /// <summary>
        /// Custom control constructor with Context, AttributeSet and defStyle as arguments.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="attrs">The attrs.</param>
        /// <param name="defStyle">The Style</param>
        public TextMessageEditText(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
        }

        /// <summary>
        /// Control Pre-IME event
        /// </summary>
        /// <param name="keyCode">The key code.</param>
        /// <param name="e">The KeyEvent.</param>
        /// <returns>Override result.</returns>
        public override bool OnKeyPreIme(Keycode keyCode, KeyEvent e)
        {
            // Base handling runs first and its result is returned unchanged, so Back still behaves
            // normally.
            var result = base.OnKeyPreIme(keyCode, e);

            // Only the Back key-down is counted, so one press notifies once and not again on
            // key-up.
            if (e.KeyCode == Keycode.Back && e.Action == KeyEventActions.Down && this.Parent != null)
            {
                this.Screen.OnKeypadDown();
            }
            return result;
        }

        /// <summary>
        /// Called on an editor action; the done action hides the keyboard.
        /// </summary>
        /// <param name="actionCode">IME action code</param>
        public override void OnEditorAction(ImeAction actionCode)
        {
            base.OnEditorAction(actionCode);

            // Only the Done action signals the keypad going down; other IME actions do not notify.
            if (actionCode == ImeAction.Done && this.Parent != null)
            {
                this.Screen.OnKeypadDown();
            }
        }

        /// <summary>
        /// Called when keyboard shown.
        /// </summary>
        /// <param name="outAttrs">The OutAttrs</param>
        /// <returns>The keyboard input Connection</returns>
        public override IInputConnection OnCreateInputConnection(EditorInfo outAttrs)
        {
            // Creating an input connection is taken as the keypad coming up, and Screen is told
            // before the connection exists.
            if (this.Parent != null)
            {
                this.Screen.OnKeypadUp();
            }
            return base.OnCreateInputConnection(outAttrs);
        }
    }
}
