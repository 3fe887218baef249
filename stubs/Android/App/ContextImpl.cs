// Stands in for Android: the app process's own context and the system behind it, which keep the
// app's folders, receivers, services, activities, permissions and system services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.StandIn;

namespace Android.App
{
    /// <summary>The one context of the app's process, which every other context wraps.</summary>
    internal sealed class ContextImpl : Context
    {
        internal static readonly ContextImpl Instance = new ContextImpl();

        /// <summary>The runtime permissions, which the user grants; every other permission is granted with the app.</summary>
        private static readonly HashSet<string> RuntimePermissions = new HashSet<string>
        {
            global::Android.Manifest.Permission.AccessFineLocation, global::Android.Manifest.Permission.AccessCoarseLocation,
            global::Android.Manifest.Permission.AccessBackgroundLocation, global::Android.Manifest.Permission.BluetoothScan,
            global::Android.Manifest.Permission.BluetoothConnect, global::Android.Manifest.Permission.PostNotifications,
            global::Android.Manifest.Permission.ReadPhoneState,
        };

        private readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers = new();
        private readonly Dictionary<Type, Service> services = new();
        private readonly List<Activity> activities = new();
        private readonly Dictionary<string, Java.Lang.Object> systemServices = new();
        private readonly object permissionDialog = new object();
        private int startId;
        private PackageManager packageManager;
        private Content.Res.Resources resources;
        private ApplicationInfo applicationInfo;
        private AppManifest manifest;
        private Application app;

        private ContextImpl() { }

        /// <summary>The app's Application, once the system has created it.</summary>
        internal Application App
        {
            get => app;
            set { app = value; manifest = null; applicationInfo = null; }
        }

        internal AppManifest Manifest => manifest ??= new AppManifest(App);

        internal static Handler Main => new Handler(Looper.MainLooper);

        internal string DataDir => Path.Combine(Phone.Folder, "data", "data", PackageName);

        public override string PackageName => Manifest.PackageName;

        public override Context ApplicationContext => (Context)App ?? this;

        public override ContentResolver ContentResolver { get; } = new ContentResolver();

        public override PackageManager PackageManager => packageManager ??= new PackageManager(this);

        public override Content.Res.Resources Resources => resources ??= new Content.Res.Resources(this);

        /// <summary>
        /// The uid is fixed at 10123 in this stub, whereas Android gives each installed app its own
        /// uid.
        /// </summary>
        public override ApplicationInfo ApplicationInfo => applicationInfo ??= new ApplicationInfo { Uid = 10123, DataDir = DataDir, Icon = Manifest.Icon };

        public override Java.IO.File FilesDir => Folder("files");

        public override Java.IO.File CacheDir => Folder("cache");

        internal Java.IO.File Folder(string name)
        {
            var path = Path.Combine(DataDir, name);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        #region System services

        public override Java.Lang.Object GetSystemService(string name)
        {
            lock (systemServices)
            {
                if (!systemServices.TryGetValue(name, out var service))
                {
                    service = name switch
                    {
                        AccessibilityService => new Views.Accessibility.AccessibilityManager(),
                        AppOpsService => new AppOpsManager(),
                        BluetoothService => new Bluetooth.BluetoothManager(),
                        ConnectivityService => new Net.ConnectivityManager(),
                        KeyguardService => new KeyguardManager(),
                        LocationService => new Locations.LocationManager(),
                        NetworkStatsService => new Usage.NetworkStatsManager(),
                        NotificationService => new NotificationManager(),
                        PowerService => new PowerManager(),
                        TelephonyService => new Telephony.TelephonyManager(this),
                        UsageStatsService => new Usage.UsageStatsManager(),
                        WifiService => new Net.Wifi.WifiManager(),
                        WindowService => new Views.WindowManager(),
                        _ => null,
                    };
                    systemServices[name] = service;
                }
                return service;
            }
        }

        #endregion

        #region Permissions

        /// <summary>
        /// Only the seven listed permissions need the user's grant here, and any other counts as
        /// granted even when the manifest does not declare it. Android denies undeclared
        /// permissions and asks the user for every dangerous one, such as the camera.
        /// </summary>
        public override Permission CheckSelfPermission(string permission) =>
            !RuntimePermissions.Contains(permission) || SystemStore.Get(PermissionKey(permission)) == "1" ? Permission.Granted : Permission.Denied;

        private string PermissionKey(string permission) => "permission/" + PackageName + "/" + permission;

        /// <summary>
        /// Shows the system's permission dialog (the host's Phone.Answer) for each runtime
        /// permission not yet held, one request at a time, then gives the activity the results on
        /// the main thread. The dialog is a system activity over the app's, which pauses while it
        /// is up and resumes after the results.
        /// </summary>
        internal void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Task.Run(() =>
            {
                Permission[] results;
                lock (permissionDialog)
                {
                    Main.Post(activity.PerformPause);
                    results = permissions.Select(p =>
                    {
                        if (CheckSelfPermission(p) == Permission.Granted) return Permission.Granted;
                        if (!Phone.Ask(p)) return Permission.Denied;
                        SystemStore.Set(PermissionKey(p), "1");
                        return Permission.Granted;
                    }).ToArray();
                }
                Main.Post(() => { activity.OnRequestPermissionsResult(requestCode, permissions, results); activity.PerformResume(); });
            });
        }

        #endregion

        #region Broadcasts

        public override Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Register(receiver, filter, this);

        internal Intent Register(BroadcastReceiver receiver, IntentFilter filter, Context context)
        {
            lock (receivers) receivers.Add((receiver, filter, context));
            // This stub always returns null. Android returns the current sticky broadcast that
            // matches the filter, such as the battery status, when there is one.
            return null;
        }

        public override void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
            {
                if (receivers.RemoveAll(r => r.Receiver == receiver) == 0)
                {
                    throw new ArgumentException("Receiver not registered: " + receiver);
                }
            }
        }

        /// <summary>
        /// Delivers the broadcast on the main thread to each registered receiver whose filter has
        /// its action, then to a new instance of each receiver the manifest declares for it.
        /// </summary>
        public override void SendBroadcast(Intent intent)
        {
            List<(BroadcastReceiver Receiver, Context Context, bool Registered)> targets;
            lock (receivers)
            {
                // In this stub a registered receiver matches on the action alone, while Android
                // also matches the filter's categories and data.
                targets = receivers.Where(r => r.Filter.HasAction(intent.Action)).Select(r => (r.Receiver, r.Context, true)).ToList();
            }
            // Here manifest receivers get every action they list, while Android keeps most
            // implicit broadcasts from manifest-declared receivers and delivers them only to
            // receivers registered at run time.
            targets.AddRange(Manifest.ReceiversFor(intent.Action).Select(t => ((BroadcastReceiver)Activator.CreateInstance(t), ApplicationContext, false)));
            foreach (var target in targets)
            {
                Main.Post(() =>
                {
                    // A receiver unregistered after the broadcast was sent no longer gets it.
                    lock (receivers)
                    {
                        if (target.Registered && !receivers.Any(r => r.Receiver == target.Receiver)) return;
                    }
                    target.Receiver.OnReceive(target.Context, intent);
                });
            }
        }

        #endregion

        #region Services

        /// <summary>
        /// This stub has no background-start check, while Android throws when the app calls
        /// StartService from the background.
        /// </summary>
        public override void StartService(Intent service)
        {
            var type = service.ComponentType ?? throw new ArgumentException("Service Intent must be explicit: " + service);
            Main.Post(() =>
            {
                Service instance;
                lock (services)
                {
                    services.TryGetValue(type, out instance);
                }
                if (instance == null)
                {
                    instance = (Service)Activator.CreateInstance(type);
                    lock (services) services[type] = instance;
                    instance.OnCreate();
                }
                instance.OnStartCommand(service, 0, ++startId);
            });
        }

        /// <summary>
        /// This does the same as StartService in this stub. Android also requires the service to
        /// call StartForeground soon after it starts and ends the app with an error otherwise.
        /// </summary>
        public override void StartForegroundService(Intent service) => StartService(service);

        internal void StopService(Service service)
        {
            Main.Post(() =>
            {
                bool running;
                lock (services) running = services.Remove(service.GetType());
                if (!running) return;
                service.StopForeground(true);
                service.OnDestroy();
            });
        }

        #endregion

        #region Activities

        /// <summary>
        /// Starts a system screen, which the host is told of; the battery-optimization screen is a
        /// dialog over the app's activities, which pause while it asks the user and resume after it
        /// records the answer.
        /// </summary>
        public override void StartActivity(Intent intent)
        {
            // Beyond telling the host, only the battery-optimization request has an effect here,
            // and no activity named by the intent is created. Android would start the activity the
            // intent resolves to.
            Task.Run(() =>
            {
                Phone.OnSystemScreen(intent);
                if (intent.Action == Provider.Settings.ActionRequestIgnoreBatteryOptimizations && intent.Data != null)
                {
                    Activity[] shown;
                    lock (activities) shown = activities.ToArray();
                    Main.Post(() => Array.ForEach(shown, a => a.PerformPause()));
                    if (Phone.Ask(intent.Action))
                    {
                        SystemStore.Set("battery_optimization_ignored/" + intent.Data.SchemeSpecificPart, "1");
                    }
                    Main.Post(() => Array.ForEach(shown, a => a.PerformResume()));
                }
            });
        }

        internal void Created(Activity activity) { lock (activities) activities.Add(activity); }

        internal void Destroyed(Activity activity) { lock (activities) activities.Remove(activity); }

        /// <summary>How important the app's process is: a visible activity, else a foreground service, else a service.</summary>
        internal Importance Importance
        {
            get
            {
                lock (activities) if (activities.Any(a => a.IsStarted)) return Importance.Foreground;
                lock (services)
                {
                    if (services.Values.Any(s => s.IsForeground)) return Importance.ForegroundService;
                    return services.Count > 0 ? Importance.Service : Importance.Cached;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// The app's manifest, read off its code as a build does: its package, launcher activity and
    /// manifest receivers from the [Activity], [BroadcastReceiver] and [IntentFilter] attributes, and
    /// its resources from the designer that [ResourceDesigner] names and the values files shipped
    /// with it.
    /// </summary>
    internal sealed class AppManifest
    {
        private readonly Assembly assembly;
        private readonly Type[] types;

        internal AppManifest(Application app)
        {
            assembly = app != null && app.GetType() != typeof(Application)
                ? app.GetType().Assembly
                : AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && TypesOf(a).Any(IsLauncher)) ?? Assembly.GetEntryAssembly();
            types = assembly == null ? Type.EmptyTypes : TypesOf(assembly);
            Launcher = types.FirstOrDefault(IsLauncher);
            var launcherName = Launcher?.GetCustomAttribute<ActivityAttribute>().Name;
            PackageName = launcherName != null && launcherName.Contains('.')
                ? launcherName.Substring(0, launcherName.LastIndexOf('.'))
                : (assembly?.GetName().Name ?? "app").ToLowerInvariant();
        }

        internal string PackageName { get; }

        internal Type Launcher { get; }

        internal IEnumerable<Type> ReceiversFor(string action) =>
            types.Where(t => t.GetCustomAttribute<BroadcastReceiverAttribute>()?.Enabled == true
                             && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(action)));

        internal IEnumerable<Type> ServicesFor(string action) =>
            types.Where(t => t.GetCustomAttribute<ServiceAttribute>()?.Enabled == true
                             && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(action)));

        /// <summary>The app's icon: the [Application] icon, else the launcher activity's, as a drawable id (0 if none).</summary>
        internal int Icon
        {
            get
            {
                var icon = types.Select(t => t.GetCustomAttribute<ApplicationAttribute>()?.Icon).FirstOrDefault(i => i != null)
                           ?? Launcher?.GetCustomAttribute<ActivityAttribute>().Icon;
                var name = icon?.StartsWith("@drawable/") == true ? icon.Substring("@drawable/".Length) : null;
                var id = name == null ? null : Designer("Drawable")?.GetField(name);
                return id == null ? 0 : (int)id.GetRawConstantValue();
            }
        }

        /// <summary>The value of a color resource, from the app's values files.</summary>
        internal int Color(int id)
        {
            var name = Designer("Color")?.GetFields().FirstOrDefault(f => f.IsLiteral && (int)f.GetRawConstantValue() == id)?.Name;
            foreach (var resource in assembly?.GetManifestResourceNames() ?? Array.Empty<string>())
            {
                if (name == null || !resource.Contains("values") || !resource.EndsWith(".xml")) continue;
                using var stream = assembly.GetManifestResourceStream(resource);
                var color = XDocument.Load(stream).Root.Elements("color").FirstOrDefault(e => (string)e.Attribute("name") == name);
                if (color != null) return ParseColor(color.Value.Trim());
            }
            throw new Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
        }

        /// <summary>A class of the app's resource designer (the one [ResourceDesigner] names), e.g. Drawable.</summary>
        private Type Designer(string kind)
        {
            var designer = assembly?.GetCustomAttributes<Runtime.ResourceDesignerAttribute>().FirstOrDefault(a => a.IsApplication);
            return designer == null ? null : assembly.GetType(designer.FullName + "+" + kind);
        }

        private static int ParseColor(string text)
        {
            var argb = Convert.ToUInt32(text.TrimStart('#'), 16);
            // Only #RRGGBB gets full alpha here. The short #RGB and #ARGB forms, which Android
            // also accepts, are read as plain numbers, so #FFF gives 0x00000FFF.
            return (int)(text.Length == 7 ? 0xFF000000 | argb : argb);
        }

        private static bool IsLauncher(Type t) => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true;

        private static Type[] TypesOf(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            catch (Exception) { return Type.EmptyTypes; }
        }
    }
}
