// Stand-in for the Android host (not Android): the device settings, the activity, service and
// broadcast plumbing, resources and the records of what the app handed to other apps.
// The example and the tests do the host's part through this class.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public static class Host
    {
        // Device settings the host can change.
        public static ConnectivityType? Network = ConnectivityType.Wifi;
        public static BuildVersionCodes SdkInt = BuildVersionCodes.M;
        public static HashSet<string> GrantedPermissions = new HashSet<string>();
        public static int DisplayWidth = 720;
        public static string PackageName = "org.school.app";
        public static string PickedFile;

        // What the app did, as the host saw it.
        public static List<Intent> ExternalIntents = new List<Intent>();
        public static List<string> Toasts = new List<string>();
        public static List<Activity> Activities = new List<Activity>();
        public static List<AlertDialog> Dialogs = new List<AlertDialog>();
        public static List<Tuple<Activity, int, string[]>> PermissionRequests = new List<Tuple<Activity, int, string[]>>();

        static readonly List<Tuple<BroadcastReceiver, IntentFilter>> receivers = new List<Tuple<BroadcastReceiver, IntentFilter>>();
        internal static readonly Dictionary<string, ComponentEnabledState> ComponentStates = new Dictionary<string, ComponentEnabledState>();
        static readonly Dictionary<Type, Task> serviceQueues = new Dictionary<Type, Task>();
        static int pendingServices;

        public static Application App { get; internal set; }

        /// <summary>Forgets everything the previous run of the host left behind.</summary>
        public static void Reset()
        {
            WaitIdle();
            Network = ConnectivityType.Wifi; SdkInt = BuildVersionCodes.M; PickedFile = null;
            GrantedPermissions.Clear(); ExternalIntents.Clear(); Toasts.Clear(); Activities.Clear();
            Dialogs.Clear(); PermissionRequests.Clear(); ComponentStates.Clear();
            lock (receivers) receivers.Clear();
        }

        public static AlertDialog LastDialog => Dialogs.LastOrDefault(d => d.IsShowing);

        /// <summary>Waits until every started service has handled its intents.</summary>
        public static bool WaitIdle(int timeoutMs = 60000)
        {
            return SpinWait.SpinUntil(() => Volatile.Read(ref pendingServices) == 0, timeoutMs);
        }

        /// <summary>Waits for a condition the app reaches on another thread.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            return SpinWait.SpinUntil(condition, timeoutMs);
        }

        internal static void Print(string what, string text)
        {
            Console.WriteLine("[" + what + "] " + text);
        }

        internal static void Toast(string text)
        {
            lock (Toasts) Toasts.Add(text);
            Print("toast", text);
        }

        /// <summary>An explicit intent creates the screen and runs OnCreate and OnResume.</summary>
        public static Activity StartActivity(Context from, Intent intent, int requestCode)
        {
            // Unlike Android, where StartActivity returns before the activity is created, this
            // creates and runs it before returning; an intent without an activity type is only
            // recorded, never resolved, so no ActivityNotFoundException is thrown.
            if (intent.ComponentType == null || !typeof(Activity).IsAssignableFrom(intent.ComponentType))
            {
                lock (ExternalIntents) ExternalIntents.Add(intent);
                Print("intent", intent.ToString());
                return null;
            }
            var activity = (Activity)Activator.CreateInstance(intent.ComponentType);
            activity.Intent = intent;
            activity.Application = App;
            lock (Activities) Activities.Add(activity);
            activity.RunCreate();
            return activity;
        }

        /// <summary>Attaches a fragment to an activity and builds its view.</summary>
        public static View Attach(Android.Support.V4.App.Fragment fragment, Activity activity)
        {
            fragment.Activity = activity;
            fragment.OnAttach(activity);
            fragment.OnCreate(null);
            return fragment.View = fragment.OnCreateView(LayoutInflater.From(activity), null, null);
        }

        internal static ComponentName StartService(Context from, Intent intent)
        {
            var type = intent.ComponentType;
            if (type == null || !typeof(IntentService).IsAssignableFrom(type))
            {
                return null;
            }
            Interlocked.Increment(ref pendingServices);
            lock (serviceQueues)
            {
                serviceQueues.TryGetValue(type, out Task previous);
                // Unlike Android's IntentService, which creates one instance, calls OnCreate once
                // and hands queued intents to a single worker, each intent here gets a new
                // instance and its own OnCreate call, chained behind the previous intent of the
                // same type, and OnDestroy is never called.
                serviceQueues[type] = (previous ?? Task.CompletedTask).ContinueWith(_ =>
                {
                    try
                    {
                        var service = (IntentService)Activator.CreateInstance(type);
                        service.Application = App;
                        service.OnCreate();
                        service.Handle(intent);
                    }
                    catch (Exception ex)
                    {
                        // A failing intent is only printed and the queue goes on, whereas on
                        // Android an uncaught exception in the service's worker crashes the app.
                        Print("service", type.Name + " failed: " + ex);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref pendingServices);
                    }
                }, TaskScheduler.Default);
            }
            return new ComponentName(from, Java.Lang.Class.FromType(type));
        }

        internal static void Register(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers) receivers.Add(Tuple.Create(receiver, filter));
        }

        /// <summary>Reaches the registered receivers and the enabled manifest receivers.</summary>
        internal static void SendBroadcast(Context from, Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (receivers) targets = receivers.Where(r => r.Item2.Actions.Contains(intent.Action)).Select(r => r.Item1).ToList();
            foreach (var type in ManifestReceivers())
            {
                var filter = type.GetCustomAttribute<IntentFilterAttribute>();
                var enabled = type.GetCustomAttribute<BroadcastReceiverAttribute>()?.Enabled ?? true;
                if (ComponentStates.TryGetValue(type.FullName, out ComponentEnabledState state) && state != ComponentEnabledState.Default)
                {
                    enabled = state == ComponentEnabledState.Enabled;
                }
                if (enabled && filter.Actions.Contains(intent.Action))
                {
                    targets.Add((BroadcastReceiver)Activator.CreateInstance(type));
                }
            }
            // Receivers run at once on the calling thread, before SendBroadcast returns, whereas
            // Android delivers broadcasts asynchronously and runs OnReceive on the main thread.
            foreach (var receiver in targets)
            {
                receiver.OnReceive(App ?? from, intent);
            }
        }

        static IEnumerable<Type> ManifestReceivers()
        {
            return AppTypes().Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<IntentFilterAttribute>() != null);
        }

        static IEnumerable<Type> AppTypes()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types) yield return t;
            }
        }

        // Resources: ids from the Resource classes, values from Resources/values/*.xml.
        static Dictionary<int, Tuple<string, string>> resourceIds;

        static Dictionary<int, Tuple<string, string>> ResourceIds()
        {
            if (resourceIds == null)
            {
                var ids = new Dictionary<int, Tuple<string, string>>();
                foreach (var type in AppTypes().Where(t => t.Name == "Resource" && t.IsClass && t.DeclaringType == null))
                {
                    foreach (var kind in type.GetNestedTypes())
                    {
                        foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                        {
                            ids[(int)field.GetValue(null)] = Tuple.Create(kind.Name.ToLowerInvariant(), field.Name);
                        }
                    }
                }
                resourceIds = ids;
            }
            return resourceIds;
        }

        internal static Tuple<string, string> ResourceName(int id)
        {
            if (ResourceIds().TryGetValue(id, out var name)) return name;
            throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
        }

        internal static int ResourceId(string kind, string name)
        {
            return ResourceIds().First(p => p.Value.Item1 == kind && p.Value.Item2 == name).Key;
        }

        internal static string ResourcesPath => Path.Combine(AppContext.BaseDirectory, "Resources");

        internal static XElement ValueElement(string kind, int id)
        {
            var name = ResourceName(id).Item2;
            var dir = Path.Combine(ResourcesPath, "values");
            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.GetFiles(dir, "*.xml"))
                {
                    var element = XDocument.Load(file).Root.Elements(kind).FirstOrDefault(e => (string)e.Attribute("name") == name);
                    if (element != null) return element;
                }
            }
            throw new Android.Content.Res.Resources.NotFoundException(kind + "/" + name);
        }
    }
}
