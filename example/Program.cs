// An app built on AppLib, as small as it can be. Main does the host's part: it finds the backend
// on this machine, creates the app, sends a text message from the app's text screen, runs the
// message sync once and prints the posts now in the app's database.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AppLib;
using PxtDroidCore;

namespace Example
{
    /// <summary>The app's text message screen: its views, the colour of its tiles, then Init.</summary>
    public class TextScreen : TextMessageBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            OuterLayout = new LinearLayout(this);
            EtMessage = new TextMessageEditText(this);
            OuterLayout.AddView(EtMessage);
            BtnDone = new Button(this);
            BtnSendAsText = new Button(this);
            BtnSendAsImage = new Button(this);
            BtnCancel = new Button(this);
            TvChar = new TextView(this);
            TvTotal = new TextView(this);
            TvFor = new TextView(this);
            // All fourteen theme text colours point at the same resource, so the tile text colour
            // does not change with the theme.
            ThemeYellowNoteTxtClrId = ThemeBlueNoteTxtClrId = ThemeGreenNoteTxtClrId = ThemeClassicBoardTxtClrId = ThemeCorkBoardTxtClrId = ThemeCalmIvoryTxtClrId = ThemeBrightBlueTxtClrId = ThemeVintageTxtClrId = ThemeAngelPinkTxtClrId = ThemeElegantStripsTxtClrId = ThemeVibrantTxtClrId = ThemeVividTxtClrId = ThemeBrickWallTxtClrId = ThemeRedLeatherTxtClrId = Resource.Color.tile_text;
            // This cast holds only while the running Application is a PxtDroidCore.Application, as
            // Main creates it. Main also sets MainAppState before it starts this screen.
            TempStoragePath = ((PxtDroidCore.Application)Application).MainAppState.TempStoragePath;
            Init();
        }
    }

    public static class Program
    {
        /// <summary>dotnet run --project example -- [discovery port] [message]</summary>
        public static int Main(string[] args)
        {
            // int.Parse throws FormatException when the first argument is not a number. With no
            // argument the port is 41221.
            int port = args.Length > 0 ? int.Parse(args[0]) : 41221;
            string message = args.Length > 1 ? args[1] : "Hello from the example app";

            // The device: its own home folder, so nothing is written to yours.
            string home = Path.Combine(Path.GetTempPath(), "applib-example");
            // Each run starts from an empty folder, with no database and no preference files left
            // from the run before.
            if (Directory.Exists(home)) Directory.Delete(home, true);
            // On Unix, .NET takes the personal folder from HOME, so this must come before anything
            // asks for that folder.
            Environment.SetEnvironmentVariable("HOME", home);

            ServerItem server = null;
            // The callback runs on the discoverer's side and only writes server. The loop below
            // polls that field.
            var dc = new DC(found => server = found) { Target = new IPEndPoint(IPAddress.Loopback, port) };
            dc.Start();
            // Waits at most 5000 ms. If no answer comes in that time, server stays null.
            SpinWait.SpinUntil(() => server != null, 5000);
            // Discovery stops whether or not a backend answered.
            dc.Stop();
            if (server == null)
            {
                Console.WriteLine("No backend answered on 127.0.0.1:" + port + "; start it first (see README).");
                return 1;
            }
            Console.WriteLine("Found " + server.Name + " at " + server.RootUrl);

            var app = new PxtDroidCore.Application();
            var dal = new InstituteDal();
            dal.InitializeDb();
            // Only tmp is created here. The files folder is left for the code that writes to it.
            Directory.CreateDirectory(Path.Combine(home, "tmp"));
            app.MainAppState = new ApplicationState
            {
                ApiUrl = server.RootUrl + "api/",
                StorageUrl = server.RootUrl + "storage/",
                MessageStorageId = "inst",
                AppInternalVersion = 1,
                TempStoragePath = Path.Combine(home, "tmp"),
                MessageFilesPath = Path.Combine(home, "files"),
                InstDal = dal
            };
            PlatformUtils.SetStringPreference(App.SETTINGS_FILENAME, App.SETTINGS_KEY_UID, "5550100");
            PlatformUtils.SetStringPreference(App.SETTINGS_FILENAME, App.SETTINGS_KEY_PASSWORD, "demo-key");

            var screen = (TextScreen)Host.StartActivity(app, new Intent(app, typeof(TextScreen)), -1);
            screen.EtMessage.Text = message;
            screen.BtnSendAsText.PerformClick();
            // A send that does not open a confirmation dialog ends the run with exit code 1.
            if (Host.LastDialog == null)
            {
                Console.WriteLine("Nothing was sent: the message is blank.");
                return 1;
            }
            // Pressing the positive button confirms the send. The screen then finishes, and the
            // next line waits for that.
            Host.LastDialog.GetButton((int)DialogButtonType.Positive).PerformClick();
            Host.WaitFor(() => screen.IsFinishing);

            app.StartService(new Intent(app, typeof(InstMsgSyncService)));
            // Blocks until the single sync pass has finished, so the query below sees its posts.
            Host.WaitIdle();

            Console.WriteLine("Posts in the app's database:");
            // Posts are listed from oldest to newest by PostedAt.
            foreach (var post in dal.Database.Table<Post>().OrderBy(p => p.PostedAt))
            {
                Console.WriteLine("  " + post.PostedAt.ToString("yyyy-MM-dd HH:mm") + "  " + post.PostedBy + ": " + post.Txt);
            }
            return 0;
        }
    }
}
