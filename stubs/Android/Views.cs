// Stand-in for Android's views and widgets (not Android): plain objects that keep their state,
// raise their events when the host clicks (PerformClick), types (Text) or selects, and a layout
// inflater that builds views from the app's Resources/layout XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views.InputMethods;

namespace Android.Util
{
    public interface IAttributeSet { }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text) { Text = text; }
        public string Text { get; }
    }

    public static class TextUtils { }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { None = 1, Done = 6 }
    public enum HideSoftInputFlags { None = 0 }
    public class EditorInfo : Java.Lang.Object { }
    public interface IInputConnection { }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) { return true; }
    }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    public enum GravityFlags { Center = 17 }
    public enum Keycode { Back = 4, Enter = 66 }
    public enum KeyEventActions { Down = 0, Up = 1 }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    public class MotionEvent : Java.Lang.Object { }
    public interface IOnGestureListener { }
    public interface IViewParent { }

    public class Display : Java.Lang.Object
    {
        public int Width => Host.DisplayWidth;
    }

    public interface IWindowManager { Display DefaultDisplay { get; } }

    class WindowManagerImpl : IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    class WindowToken : Java.Lang.Object, IBinder { }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }

        public Context Context { get; }
        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public bool Clickable { get; set; } = true;
        public IViewParent Parent { get; internal set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public IBinder WindowToken { get; } = new WindowToken();
        public bool HasFocus { get; private set; }
        public event EventHandler Click;

        /// <summary>The host clicks the view; a disabled view ignores it.</summary>
        public bool PerformClick()
        {
            if (!Enabled || Click == null) return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        public bool RequestFocus() { HasFocus = true; return true; }
        /// <summary>
        /// Both are empty: nothing is drawn here, and BringToFront does not reorder the parent's
        /// children as Android does.
        /// </summary>
        public void BringToFront() { }
        public void Invalidate() { }

        public T FindViewById<T>(int id) where T : View { return Find(id) as T; }

        internal virtual View Find(int id) { return Id == id ? this : null; }

        internal virtual void LayoutPass() { }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public class LayoutParams : Java.Lang.Object
        {
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; }
            public int Height { get; }
        }

        /// <summary>
        /// A child that already has a parent is added again without complaint, whereas Android
        /// throws IllegalStateException.
        /// </summary>
        public void AddView(View child) { children.Add(child); child.Parent = this; }

        internal override View Find(int id) { return base.Find(id) ?? children.Select(c => c.Find(id)).FirstOrDefault(v => v != null); }

        internal override void LayoutPass() { foreach (var c in children) c.LayoutPass(); }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;
        LayoutInflater(Context context) { this.context = context; }

        public static LayoutInflater From(Context context) { return new LayoutInflater(context); }

        /// <summary>Builds the views of Resources/layout/name.xml; ids are "@+id/name" of the Resource classes.</summary>
        public View Inflate(int resource, ViewGroup root)
        {
            var name = Host.ResourceName(resource).Item2;
            var view = Build(XDocument.Load(Path.Combine(Host.ResourcesPath, "layout", name + ".xml")).Root);
            // Returns the inflated view even when root is given, whereas Android's Inflate with a
            // root returns root itself.
            root?.AddView(view);
            return view;
        }

        View Build(XElement element)
        {
            var typeName = element.Name.LocalName;
            var type = typeof(View).Assembly.GetTypes().FirstOrDefault(t => t.Name == typeName && typeof(View).IsAssignableFrom(t))
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            var view = (View)Activator.CreateInstance(type, context);
            // Only the id attribute is read; other layout attributes, such as text or visibility,
            // are ignored.
            var id = element.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
            if (id != null)
            {
                view.Id = Host.ResourceId("id", id.Substring(id.IndexOf('/') + 1));
            }
            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Build(child));
            }
            return view;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum ToastLength { Short = 0, Long = 1 }

    /// <summary>Show prints the text, as the device would display it.</summary>
    public class Toast : Java.Lang.Object
    {
        string text;
        public static Toast MakeText(Context context, string text, ToastLength duration) { return new Toast { text = text }; }
        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
        public void Show() { Host.Toast(text); }
    }

    public class LinearLayout : ViewGroup { public LinearLayout(Context c) : base(c) { } }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context c) : base(c) { }
        public new class LayoutParams : ViewGroup.LayoutParams { public LayoutParams(int w, int h) : base(w, h) { } }
    }

    public class TextView : View
    {
        string text = "";
        public TextView(Context c) : base(c) { }

        /// <summary>Setting the text, as typing does, raises TextChanged.</summary>
        public string Text
        {
            get { return text; }
            set { text = value ?? ""; TextChanged?.Invoke(this, new TextChangedEventArgs(text)); }
        }

        public Color CurrentTextColor { get; private set; } = Color.Black;
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public void SetTextColor(Color color) { CurrentTextColor = color; }
    }

    public class EditText : TextView
    {
        public EditText(Context c) : base(c) { }
        public EditText(Context c, IAttributeSet attrs) : base(c) { }
        public EditText(Context c, IAttributeSet attrs, int defStyle) : base(c) { }

        public virtual bool OnKeyPreIme(Keycode keyCode, KeyEvent e) { return false; }
        public virtual void OnEditorAction(ImeAction actionCode) { }
        /// <summary>
        /// Returns null, whereas Android's EditText gives a working input connection.
        /// </summary>
        public virtual IInputConnection OnCreateInputConnection(EditorInfo outAttrs) { return null; }
    }

    public class Button : TextView { public Button(Context c) : base(c) { } }

    public class CompoundButton : Button
    {
        bool isChecked;
        public CompoundButton(Context c) : base(c) { }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }

        public bool Checked
        {
            get { return isChecked; }
            set { if (isChecked != value) { isChecked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); } }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
    }

    public class CheckBox : CompoundButton { public CheckBox(Context c) : base(c) { } }

    public class ImageView : View
    {
        public ImageView(Context c) : base(c) { }
        public Bitmap Bitmap { get; private set; }
        public void SetImageBitmap(Bitmap bitmap) { Bitmap = bitmap; }
        /// <summary>
        /// Both overloads are ignored, unlike Android, which tints the image.
        /// </summary>
        public void SetColorFilter(Color color) { }
        public void SetColorFilter(ColorFilter filter) { }
    }

    public class ImageButton : ImageView { public ImageButton(Context c) : base(c) { } }

    public class ProgressBar : View
    {
        public ProgressBar(Context c) : base(c) { }
        public int Progress { get; set; }
    }

    public class SeekBar : ProgressBar
    {
        public SeekBar(Context c) : base(c) { }

        public class StopTrackingTouchEventArgs : EventArgs
        {
            public StopTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; }
            public SeekBar SeekBar { get; }
        }

        /// <summary>
        /// Nothing in this stub raises StopTrackingTouch, whereas Android raises it when the user
        /// releases the thumb.
        /// </summary>
        public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;
    }

    public class AdapterView : ViewGroup
    {
        public AdapterView(Context c) : base(c) { }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(int position) { Position = position; }
            public int Position { get; }
        }
    }

    /// <summary>Reports its selection to ItemSelected on the layout pass that follows, as Android does.</summary>
    public class Spinner : AdapterView
    {
        int reported = -1;
        public Spinner(Context c) : base(c) { }
        public ArrayAdapter Adapter { get; set; }
        public int SelectedItemPosition { get; private set; }
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public void SetSelection(int position) { SelectedItemPosition = position; }

        /// <summary>The host picks an entry.</summary>
        public void Select(int position) { SetSelection(position); LayoutPass(); }

        internal override void LayoutPass()
        {
            if (ItemSelected != null && reported != SelectedItemPosition)
            {
                reported = SelectedItemPosition;
                ItemSelected(this, new ItemSelectedEventArgs(SelectedItemPosition));
            }
        }
    }

    public class ArrayAdapter : Java.Lang.Object
    {
        public string[] Items { get; private set; }

        public static ArrayAdapter CreateFromResource(Context context, int textArrayResId, int textViewResId)
        {
            return new ArrayAdapter { Items = context.Resources.GetStringArray(textArrayResId) };
        }

        public void SetDropDownViewResource(int resource) { }
    }
}
