// Stand-in for Android's application model (not Android): Context, Application, Activity,
// Service, Intent, receivers, preferences, package manager, connectivity and the Java base types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class Boolean : Object
    {
        public Boolean(bool value) { Value = value; }
        public bool Value { get; }
    }

    public class Class : Object
    {
        public System.Type Type { get; private set; }
        public static Class FromType(System.Type type) { return new Class { Type = type }; }
    }
}

namespace Java.IO
{
    public class IOException : System.Exception { }
}

namespace Java.Util.Concurrent
{
    public interface IExecutorService { }

    public static class Executors
    {
        class Pool : Java.Lang.Object, IExecutorService { }
        public static IExecutorService NewCachedThreadPool() { return new Pool(); }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        }
    }

    public static class Resource
    {
        public static class Layout
        {
            public const int SimpleSpinnerDropDownItem = 17367049;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute { public bool AllMembers; }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public enum BuildVersionCodes { Honeycomb = 11, Lollipop = 21, M = 23, N = 24, O = 26 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => Host.SdkInt;
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string text) { return new Uri(text); }
        public string Scheme => text.Contains(':') ? text.Substring(0, text.IndexOf(':')) : null;
        public string Path => System.Uri.TryCreate(text, UriKind.Absolute, out var u) ? System.Uri.UnescapeDataString(u.AbsolutePath) : text;
        public override string ToString() { return text; }
    }

    public enum ConnectivityType { Mobile = 0, Wifi = 1 }

    public class NetworkInfo : Java.Lang.Object
    {
        public ConnectivityType Type { get; internal set; }
        /// <summary>
        /// Always true in this stub, unlike Android, where the active network can report that it is
        /// not connected.
        /// </summary>
        public bool IsConnected => true;
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE";
        public NetworkInfo ActiveNetworkInfo => Host.Network.HasValue ? new NetworkInfo { Type = Host.Network.Value } : null;
    }
}

namespace Android.Net.Http
{
    public class SslError : Java.Lang.Object
    {
        public SslError(string url) { Url = url; }
        public string Url { get; }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }
    public enum ComponentEnabledState { Default = 0, Enabled = 1, Disabled = 2 }
    public enum ComponentEnableOption { DontKillApp = 1 }

    public class PackageManager : Java.Lang.Object
    {
        public void SetComponentEnabledSetting(ComponentName component, ComponentEnabledState state, ComponentEnableOption option)
        {
            lock (Host.ComponentStates) Host.ComponentStates[component.ClassName] = state;
        }

        public ComponentEnabledState GetComponentEnabledSetting(ComponentName component)
        {
            lock (Host.ComponentStates) return Host.ComponentStates.TryGetValue(component.ClassName, out var s) ? s : ComponentEnabledState.Default;
        }
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        /// <summary>Reads the app's assets folder beside the program.</summary>
        public Stream Open(string path) { return File.OpenRead(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", path)); }
    }

    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Exception { public NotFoundException(string m) : base(m) { } }

        public string GetString(int id) { return Host.ValueElement("string", id).Value; }

        public string[] GetStringArray(int id) { return Host.ValueElement("string-array", id).Elements("item").Select(e => e.Value).ToArray(); }

        public Android.Graphics.Color GetColor(int id) { return Android.Graphics.Color.ParseColor(Host.ValueElement("color", id).Value.Trim()); }

        /// <summary>A drawable with art in Resources/drawable is loaded; one with no art is a blank placeholder.</summary>
        public Android.Graphics.Drawables.Drawable GetDrawable(int id)
        {
            var name = Host.ResourceName(id).Item2;
            var dir = System.IO.Path.Combine(Host.ResourcesPath, "drawable");
            var bitmap = Android.Graphics.BitmapFactory.DecodeFile(System.IO.Path.Combine(dir, name + ".png"));
            if (bitmap != null) return new Android.Graphics.Drawables.BitmapDrawable(bitmap);
            return new Android.Graphics.Drawables.NinePatchDrawable(Android.Graphics.BitmapFactory.DecodeFile(System.IO.Path.Combine(dir, name + ".9.png")));
        }
    }
}

namespace Android.Content
{
    public enum FileCreationMode { Private = 0 }

    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        public const string ConnectivityService = "connectivity";

        public virtual PackageManager PackageManager { get; } = new PackageManager();
        public virtual Resources Resources { get; } = new Resources();
        public AssetManager Assets { get; } = new AssetManager();
        public string PackageName => Host.PackageName;

        public string GetString(int resId) { return Resources.GetString(resId); }

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            if (name == InputMethodService) return new Android.Views.InputMethods.InputMethodManager();
            if (name == ConnectivityService) return new Android.Net.ConnectivityManager();
            return null;
        }

        public virtual ComponentName StartService(Intent service) { return Host.StartService(this, service); }
        public virtual void SendBroadcast(Intent intent) { Host.SendBroadcast(this, intent); }
        public virtual void StartActivity(Intent intent) { Host.StartActivity(this, intent, -1); }
        /// <summary>
        /// Always null in this stub. Android returns the current sticky broadcast matching the
        /// filter, if there is one.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { Host.Register(receiver, filter); return null; }

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) { return new SharedPreferences(name); }
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        bool Commit();
    }

    /// <summary>Preferences persist as one JSON file a name in the app data folder.</summary>
    class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        static readonly object sync = new object();
        readonly string path;
        readonly Dictionary<string, string> pending = new Dictionary<string, string>();

        public SharedPreferences(string name)
        {
            path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify), "shared_prefs", name + ".json");
        }

        Dictionary<string, string> Load()
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        string Get(string key) { lock (sync) return Load().TryGetValue(key, out var v) ? v : null; }

        public string GetString(string key, string defValue) { return Get(key) ?? defValue; }
        public int GetInt(string key, int defValue) { return int.TryParse(Get(key), out var v) ? v : defValue; }
        public bool GetBoolean(string key, bool defValue) { return bool.TryParse(Get(key), out var v) ? v : defValue; }
        /// <summary>
        /// Edit returns this same object, and puts stay pending after Commit. Android gives a fresh
        /// editor on each Edit.
        /// </summary>
        public ISharedPreferencesEditor Edit() { return this; }
        public ISharedPreferencesEditor PutString(string key, string value) { pending[key] = value; return this; }
        public ISharedPreferencesEditor PutInt(string key, int value) { pending[key] = value.ToString(); return this; }
        public ISharedPreferencesEditor PutBoolean(string key, bool value) { pending[key] = value.ToString(); return this; }

        /// <summary>
        /// Returns true whenever the write does not throw. Android returns false when the write
        /// fails.
        /// </summary>
        public bool Commit()
        {
            lock (sync)
            {
                var all = Load();
                foreach (var p in pending) all[p.Key] = p.Value;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(all));
            }
            return true;
        }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Java.Lang.Class cls) { ClassName = cls.Type.FullName; }
        public string ClassName { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraIntent = "android.intent.extra.INTENT";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context context, Type type) { ComponentType = type; }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public Type ComponentType { get; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }

        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, Intent value) { extras[name] = value; return this; }

        public string GetStringExtra(string name) { return extras.TryGetValue(name, out var v) ? v as string : null; }
        public int GetIntExtra(string name, int defaultValue) { return extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue; }

        public static Intent CreateChooser(Intent target, string title) { return new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra("android.intent.extra.TITLE", title); }

        public override string ToString()
        {
            return (Action ?? ComponentType?.Name) + (Data != null ? " " + Data : "") + (Type != null ? " (" + Type + ")" : "")
                + string.Concat(extras.Select(e => " " + e.Key + "=" + e.Value));
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter() { }
        public IntentFilter(string action) { AddAction(action); }
        public List<string> Actions { get; } = new List<string>();
        public void AddAction(string action) { Actions.Add(action); }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute { public bool Enabled = true; }

    [AttributeUsage(AttributeTargets.Class)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public int Priority;
    }

    public enum Result { Canceled = 0, Ok = -1 }

    public class Application : Context
    {
        /// <summary>Installing the app gives it its data folder, the personal folder.</summary>
        public Application()
        {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
            Host.App = this;
        }
        public static Context Context => Host.App;
        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public Application Application { get; internal set; }
        public bool IsFinishing { get; private set; }
        public IWindowManager WindowManager { get; } = new WindowManagerImpl();
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);

        internal void RunCreate()
        {
            OnCreate(null);
            if (!IsFinishing) Resume();
        }

        /// <summary>The host brings the screen back to the front.</summary>
        public void Resume() { OnResume(); }

        /// <summary>The user leaves the app: the screen stops without finishing.</summary>
        public void Stop() { OnStop(); }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnResume() { }
        protected virtual void OnStop() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        public virtual void OnBackPressed() { Finish(); }

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            // Only OnStop runs in this stub. Android also calls OnPause before it and OnDestroy
            // after it.
            OnStop();
            Host.Print("activity", GetType().Name + " finished");
        }

        /// <summary>
        /// Runs the action at once on the calling thread. Android posts it to the UI thread unless
        /// it is called from there.
        /// </summary>
        public void RunOnUiThread(Action action) { action(); }
        /// <summary>
        /// Does nothing in this stub, unlike Android.
        /// </summary>
        public void SetFinishOnTouchOutside(bool finish) { }
        public Permission CheckSelfPermission(string permission) { return Host.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied; }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Host.PermissionRequests.Add(Tuple.Create(this, requestCode, permissions));
            Host.Print("permission", string.Join(",", permissions) + " requested");
        }

        public void StartActivityForResult(Intent intent, int requestCode) { Host.StartActivity(this, intent, requestCode); }

        /// <summary>The host hands back what the started screen or app chose; the screen then resumes.</summary>
        public void DeliverResult(int requestCode, Result resultCode, Intent data)
        {
            OnActivityResult(requestCode, resultCode, data);
            Resume();
        }
    }

    public abstract class Service : Context
    {
        public Application Application { get; internal set; }
        public virtual void OnCreate() { }
    }

    public abstract class IntentService : Service
    {
        protected IntentService(string name) { }
        protected abstract void OnHandleIntent(Intent intent);
        /// <summary>
        /// Runs on the caller's thread, unlike Android, which calls OnHandleIntent on a worker
        /// thread.
        /// </summary>
        internal void Handle(Intent intent) { OnHandleIntent(intent); }
    }

    public class Dialog : Java.Lang.Object
    {
        public bool IsShowing { get; private set; }
        public event EventHandler DismissEvent;

        public virtual void Show() { IsShowing = true; lock (Host.Dialogs) Host.Dialogs.Add(this as AlertDialog); }

        public void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public enum DialogButtonType { Positive = -1, Negative = -2 }

    /// <summary>The host presses a button with GetButton(...).PerformClick().</summary>
    public class AlertDialog : Dialog
    {
        readonly Dictionary<int, Android.Widget.Button> buttons = new Dictionary<int, Android.Widget.Button>();
        readonly Context context;

        public AlertDialog(Context context) { this.context = context; }

        public string Message { get; set; }
        public View View { get; set; }
        public bool Cancelable { get; set; } = true;

        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
        {
            var button = new Android.Widget.Button(context) { Text = text };
            button.Click += (s, e) => { handler?.Invoke(this, new DialogClickEventArgs(whichButton)); Dismiss(); };
            buttons[whichButton] = button;
        }

        public Android.Widget.Button GetButton(int whichButton) { return buttons.TryGetValue(whichButton, out var b) ? b : null; }

        public override void Show()
        {
            base.Show();
            Host.Print("dialog", Message + " [" + string.Join(" | ", buttons.Values.Select(b => b.Text)) + "]");
            View?.LayoutPass();
        }
    }
}
