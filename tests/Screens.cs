/*
 * Test app subclasses of the library screens and web fragments. Each screen calls base.OnCreate
 * first, then fills in the views and resource ids it is expected to supply, and calls Init or
 * InitViewer last, after every field is set. MainScreen returns intents that point at these
 * subclasses, so screens launched from it open the test versions. The two fragments build a
 * FrameLayout holding a SystemWebView with a fixed id and pass that id to Initialize. Their
 * callbacks and overrides write into public lists, counters and flags, which tests read
 * afterwards.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

namespace AppLib.Tests
{
    /// <summary>The test app's own message screens: each sets its views and ids, then calls Init.</summary>
    public class TextScreen : TextMessageBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Only EtMessage is added to OuterLayout; the buttons and text views below are created
            // and assigned but not attached to any layout.
            OuterLayout = new LinearLayout(this);
            EtMessage = new TextMessageEditText(this);
            OuterLayout.AddView(EtMessage);
            BtnDone = new Button(this);
            TvChar = new TextView(this);
            TvTotal = new TextView(this);
            TvFor = new TextView(this);
            BtnSendAsText = new Button(this);
            BtnSendAsImage = new Button(this);
            BtnCancel = new Button(this);
            // These ids come from the test app's own resources, so the base class's lookups run
            // against the prompt layout, the theme array and the theme item layout defined for it.
            PromptViewResId = Resource.Layout.prompt;
            PbProgressResId = Resource.Id.progress;
            PreviewImageResId = Resource.Id.preview;
            ChkWatermarkResId = Resource.Id.watermark;
            SbWatermarkResId = Resource.Id.watermark_alpha;
            LlWatermarkResId = Resource.Id.watermark_row;
            SpinnerResId = Resource.Id.themes;
            AdapterDataResId = Resource.Array.themes;
            AdapterViewResId = Resource.Layout.theme_item;
            LeftBtnResId = Resource.Id.left;
            CenterBtnResId = Resource.Id.center;
            RightBtnResId = Resource.Id.right;
            // The chained assignment gives all sixteen theme background ids one drawable, so
            // whichever theme is picked, the same note image is used.
            ThemeYellowNoteResId = ThemeBlueNoteResId = ThemeGreenNoteResId = ThemeClassicBoardResId = ThemeBlackBoardResId = ThemeGreenBoardResId = ThemeCorkBoardResId = ThemeCalmIvoryResId = ThemeBrightBlueResId = ThemeVintageResId = ThemeAngelPinkResId = ThemeElegantStripsResId = ThemeVibrantResId = ThemeVividResId = ThemeBrickWallResId = ThemeRedLeatherResId = Resource.Drawable.note;
            // Each text colour id named in this chain gets the one note_text colour.
            ThemeYellowNoteTxtClrId = ThemeBlueNoteTxtClrId = ThemeGreenNoteTxtClrId = ThemeClassicBoardTxtClrId = ThemeCorkBoardTxtClrId = ThemeCalmIvoryTxtClrId = ThemeBrightBlueTxtClrId = ThemeVintageTxtClrId = ThemeAngelPinkTxtClrId = ThemeElegantStripsTxtClrId = ThemeVibrantTxtClrId = ThemeVividTxtClrId = ThemeBrickWallTxtClrId = ThemeRedLeatherTxtClrId = Resource.Color.note_text;
            // The cast throws InvalidCastException unless the running Application is a
            // PxtDroidCore.Application; the path is read from its shared MainAppState.
            TempStoragePath = ((PxtDroidCore.Application)Application).MainAppState.TempStoragePath;
            Init();
        }
    }

    public class GalleryScreen : GalleryPhotoMessageBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The image prompt layout and its thumbnail id are the only extra values this screen
            // sets before Init.
            ImagePostPromptResId = Resource.Layout.image_prompt;
            ImgPromptResId = Resource.Id.thumbnail;
            Init();
        }
    }

    public class FileScreen : FileMessageBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Init();
        }
    }

    public class DocScreen : DocViewerBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Dv must exist before InitViewer runs, because it is assigned first.
            Dv = new Android.Webkit.WebView(this);
            InitViewer();
        }
    }

    /// <summary>The app's main screen: it names the message and viewer screens above.</summary>
    public class MainScreen : PxtDroidCore.Activity
    {
        /// <summary>
        /// Each override wraps one of the test screens above in an explicit intent.
        /// </summary>
        public override Intent GetDocViewerIntent() { return new Intent(this, typeof(DocScreen)); }
        public override Intent GetTextMessageIntent() { return new Intent(this, typeof(TextScreen)); }
        public override Intent GetGalleryPhotoMessageIntent() { return new Intent(this, typeof(GalleryScreen)); }
        public override Intent GetFileMessageIntent() { return new Intent(this, typeof(FileScreen)); }
    }
}

namespace AppLib.Tests
{
    using System.Collections.Generic;
    using Android.Views;
    using Org.Apache.Cordova.Engine;

    /// <summary>The test app's web fragment: it builds a view holding the web view and initializes.</summary>
    public class WebFragment : AppWebFragment
    {
        /// <summary>
        /// Each callback passed to Initialize appends a prefixed line, such as "start " plus the
        /// url, so the list keeps the order in which the callbacks fired.
        /// </summary>
        public List<string> Events = new List<string>();
        public int LogoutCount;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The web view gets id 1, and the same 1 is passed to Initialize along with the
            // layout, so the two numbers must change together.
            FragmentView = new Android.Widget.FrameLayout(Activity);
            ((ViewGroup)FragmentView).AddView(new SystemWebView(Activity) { Id = 1 });
            Initialize(FragmentView, 1, p => Events.Add("progress " + p), u => Events.Add("error " + u), u => Events.Add("start " + u), u => Events.Add("finish " + u));
            return FragmentView;
        }

        /// <summary>
        /// A test can check that a logout was started by comparing LogoutCount before and after.
        /// </summary>
        public override void OnLogoutInitiated() { LogoutCount++; }
    }

    public class ErpFragment : ErpAppWebFragment
    {
        public bool HomeLoaded, Exited;
        public List<string> Photos = new List<string>();

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            FragmentView = new Android.Widget.FrameLayout(Activity);
            ((ViewGroup)FragmentView).AddView(new SystemWebView(Activity) { Id = 2 });
            // The callback runs with no argument and only flips HomeLoaded, so a test sees whether
            // the home page finished loading.
            Initialize(FragmentView, 2, () => HomeLoaded = true);
            return FragmentView;
        }

        /// <summary>
        /// Calling InitExit here only sets Exited, so a test can observe the exit request without
        /// the fragment closing.
        /// </summary>
        public override void InitExit() { Exited = true; }

        public override void OpenLocalPhotoInViewer(string container, string resFileName, string extension, string shareTitle, string title1, string title2, string title3, string title4, string title5)
        {
            // The lock keeps concurrent callers from corrupting the List. All nine arguments are
            // joined with "|", for example "c|r|.pdf|Share|a|b|c|d|e"; a null argument becomes an
            // empty segment.
            lock (Photos) Photos.Add(string.Join("|", container, resFileName, extension, shareTitle, title1, title2, title3, title4, title5));
        }
    }
}
