// Small working replacement of the maker's core library (PxtDroidCore): base screen and
// application, application state, dialogs, progress indicators, platform and file helpers and
// a JSON reader, over the Android stand-in.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace PxtDroidCore
{
    public delegate void OnPostDownloadProgress(string postId, int percentageCompleted);
    public delegate void FileTransferProgressIndicator(object sender, int percentageCompleted);

    public static class Consts
    {
        public const string DateTimeStrFormat = "yyyyMMddHHmmssfff";
        public const string SessionKey = "1|0,{0}|2";
    }

    public class Activity : Android.App.Activity
    {
        /// <summary>Name of the screen's preference file.</summary>
        public string AppPrefs { get; set; } = "AppPrefs";

        public void ShowToast(string text, ToastLength length, GravityFlags gravity)
        {
            var toast = Toast.MakeText(this, text, length);
            toast.SetGravity(gravity, 0, 0);
            toast.Show();
        }

        // The app overrides these with intents for its own screens.
        public virtual Intent GetDocViewerIntent() { return null; }
        public virtual Intent GetTextMessageIntent() { return null; }
        public virtual Intent GetGalleryPhotoMessageIntent() { return null; }
        public virtual Intent GetFileMessageIntent() { return null; }
    }

    public class Application : Android.App.Application
    {
        public ApplicationState MainAppState { get; set; }
    }

    public class ControlledWebRequest
    {
        public HttpWebRequest WebReq { get; set; }
    }

    public class RegUserInfo
    {
        public string MobileNo { get; set; }
        public string Key { get; set; }
    }

    public class ApplicationState
    {
        public string ApiUrl { get; set; }
        public int AppInternalVersion { get; set; }
        public ControlledWebRequest WebRequestSyncService { get; set; } = new ControlledWebRequest();
        public string TempStoragePath { get; set; }
        public DataAccessLayer InstDal { get; set; }
        public string StorageUrl { get; set; }
        public string MessageStorageId { get; set; }
        public string MessageFilesPath { get; set; }
        public bool IsMsgSyncCallInProgress { get; set; }
        /// <summary>Last download progress reported for each post.</summary>
        public ConcurrentDictionary<string, int> PostProgress { get; } = new ConcurrentDictionary<string, int>();

        /// <summary>The registered user's number and key, from the app's settings.</summary>
        public RegUserInfo GetRegisteredUserInfo()
        {
            return new RegUserInfo
            {
                MobileNo = PlatformUtils.GetStringPreference("vfm", "MobileNumber", ""),
                Key = PlatformUtils.GetStringPreference("vfm", "SecKey", "")
            };
        }

        public virtual void UpdatePostProgress(string postId, int percentage)
        {
            PostProgress[postId] = percentage;
        }
    }

    public class SimpleAlertDialog
    {
        readonly Android.App.AlertDialog dialog;

        public SimpleAlertDialog(Context context, int themeId, string title, string message, Action onDismiss)
        {
            dialog = new Android.App.AlertDialog(context) { Message = message };
            if (onDismiss != null) dialog.DismissEvent += (s, e) => onDismiss();
        }

        public SimpleAlertDialog(Context context, int themeId, int titleId, string message) : this(context, themeId, "", message, null) { }

        public void SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.SetButton((int)Android.App.DialogButtonType.Positive, text, handler); }
        public void SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.SetButton((int)Android.App.DialogButtonType.Negative, text, handler); }

        public void Display(bool cancelable = true, View view = null)
        {
            dialog.Cancelable = cancelable;
            dialog.View = view;
            dialog.Show();
        }

        public void Dismiss() { dialog.Dismiss(); }
    }

    public class ProgressIndicator
    {
        public ProgressIndicator(Context context, int style, bool indeterminate, bool cancelable, bool modal, Action onCancel) { }
        public void Show(string message) { Console.WriteLine("[progress] " + message); }
        public void ResetMessage(string message) { Show(message); }
        public void Cancel() { }
    }

    public class StrictProgressIndicator : ProgressIndicator
    {
        public StrictProgressIndicator(Context context) : base(context, 0, true, false, true, null) { }
    }

    public static class PlatformUtils
    {
        static ISharedPreferences Prefs(string file) { return Android.App.Application.Context.GetSharedPreferences(file, FileCreationMode.Private); }

        public static string GetStringPreference(string file, string key, string defValue) { return Prefs(file).GetString(key, defValue); }
        public static void SetStringPreference(string file, string key, string value) { Prefs(file).Edit().PutString(key, value).Commit(); }
        public static int GetIntPreference(string file, string key, int defValue) { return Prefs(file).GetInt(key, defValue); }
        public static void SetIntPreference(string file, string key, int value) { Prefs(file).Edit().PutInt(key, value).Commit(); }
        public static bool GetBoolPreference(string file, string key, bool defValue) { return Prefs(file).GetBoolean(key, defValue); }
        public static void SetBoolPreference(string file, string key, bool value) { Prefs(file).Edit().PutBoolean(key, value).Commit(); }

        public static string GetAppDataDirectoryPath() { return FileUtils.GetAppDataDirectoryPath(); }

        /// <summary>Copies the file to the temporary path and hands it to another app to view.</summary>
        public static void OpenFileInOtherApp(Android.App.Activity activity, string filePath, string tempFilePath, string extension)
        {
            File.Copy(filePath, tempFilePath, true);
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(Android.Net.Uri.Parse("file://" + tempFilePath), "application/" + extension);
            activity.StartActivity(intent);
        }

        public static void OpenAppInPlayStore(Android.App.Activity activity)
        {
            activity.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + activity.PackageName)));
        }
    }

    public static class FileUtils
    {
        public static string GetAppDataDirectoryPath() { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); }

        /// <summary>The extension without its dot, "" when there is none.</summary>
        public static string GetFileExtension(string path) { return Path.GetExtension(path).TrimStart('.'); }

        /// <summary>Moves the path to "name (n).ext" while that file exists; false when no free name is found.</summary>
        public static bool GetUniqueFilePath(ref string path)
        {
            var dir = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            for (int i = 1; File.Exists(path); i++)
            {
                if (i > 1000) return false;
                path = Path.Combine(dir, name + " (" + i + ")" + ext);
            }
            return true;
        }

        public static void PreventFolderFromAppearingInGallery(string folder) { File.WriteAllText(Path.Combine(folder, ".nomedia"), ""); }

        public static string GetAbsoluteFilePathFromUri(Android.Net.Uri uri, Context context) { return uri.Scheme == "file" ? uri.Path : null; }

        public static void CopyFile(string source, string destination, bool overwrite, bool deleteSource, bool createFolder)
        {
            if (createFolder) Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(source, destination, overwrite);
            if (deleteSource) File.Delete(source);
        }
    }

    /// <summary>A JSON value; Get of a missing key gives a value whose As... methods give null.</summary>
    public class JsonValue
    {
        readonly JsonNode node;
        internal JsonValue(JsonNode node) { this.node = node; }

        public static JsonValue Parse(string text) { return new JsonValue(JsonNode.Parse(text)); }
        public JsonValue Get(string key) { return new JsonValue(node?[key]); }
        public JsonArray AsArray() { return new JsonArray(node.AsArray()); }
        public string AsString() { return node == null ? null : node.GetValueKind() == System.Text.Json.JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString(); }

        public int? AsInteger()
        {
            if (node == null) return null;
            return int.TryParse(AsString(), out int v) ? v : (int?)null;
        }
    }

    public class JsonArray
    {
        readonly System.Text.Json.Nodes.JsonArray array;
        internal JsonArray(System.Text.Json.Nodes.JsonArray array) { this.array = array; }
        public int Count => array.Count;
        public JsonValue this[int index] => new JsonValue(array[index]);
    }
}
