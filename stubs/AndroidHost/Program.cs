// Stands in for the phone around the app: it starts the app as Android does, shows its screen as text
// and takes typed commands for the user's taps, typing and the system's buttons.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Application = Android.App.Application;

namespace AndroidHost
{
    /// <summary>
    /// Starts the app's Application and its launcher activity on the main thread, with the implant in
    /// radio range, prints the page on screen whenever it changes, with the alerts, system dialogs and
    /// notifications, and carries out one command a line, answering it on a line that starts with "> ".
    /// </summary>
    public static class Program
    {
        private const string Help =
            "commands: tap <text|id> | type <text|id> <text> | pick <text|id> <yyyy-mm-dd> | answer <button> | back\n" +
            "          background | foreground | bluetooth|wifi|location|datasaver|powersave on|off | timezone <zone>\n" +
            "          locale <tag> | implant away|near | implant alert <hex> (the implant's alert status: 80 patient notifier)\n" +
            "          show | shutdown | quit\n" +
            "          (quote arguments with spaces)";

        private static readonly Instrumentation system = new Instrumentation();
        private static readonly Implant.ImplantPeripheral implant = new Implant.ImplantPeripheral();
        private static readonly List<(string Question, TaskCompletionSource<bool> Answer)> dialogs = new List<(string, TaskCompletionSource<bool>)>();
        private static Application app;
        private static Type launcher;
        private static FormsAppCompatActivity activity;
        private static string shown;

        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Phone.Folder = Path.GetFullPath(args[0]);
            }
            Console.WriteLine("phone storage: " + Phone.Folder);
            Console.WriteLine(Help);
            Phone.Answer = AskUser;
            Phone.Peripherals.Add(implant);
            Phone.NotificationPosted += (id, n) => Console.WriteLine($"[notification {id}] {n.Extras.GetString(Notification.ExtraTitle)}: {n.Extras.GetString(Notification.ExtraText)}");
            Phone.NotificationCancelled += id => Console.WriteLine($"[notification {id} removed]");
            Phone.SystemScreenStarted += intent => Console.WriteLine($"[opens {intent.Action} {intent.Data}]");

            var types = Assembly.Load("PatientApp.Droid").GetTypes();
            var appType = types.FirstOrDefault(t => t.IsDefined(typeof(ApplicationAttribute))) ?? typeof(Application);
            launcher = types.First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            OnMain(() =>
            {
                app = (Application)Activator.CreateInstance(appType);
                // As the Android runtime does, the personal folder is the app's files folder (.NET reads
                // it here from XDG_DOCUMENTS_DIR).
                System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", app.FilesDir.AbsolutePath);
                system.CallApplicationOnCreate(app);
                // After a reboot or an update the system starts the app's process for its broadcast
                // alone; the user opens the app later (foreground).
                switch (args.Length > 1 ? args[1] : null)
                {
                    case "boot": app.SendBroadcast(new Intent(Intent.ActionBootCompleted)); return "";
                    case "update": app.SendBroadcast(new Intent(Intent.ActionMyPackageReplaced)); return "";
                    default: return Foreground();
                }
            });

            new Thread(Watch) { IsBackground = true }.Start();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = Words(line);
                if (words.Count > 0)
                {
                    Console.WriteLine("> " + Run(words));
                }
                if (line.Trim() == "shutdown")
                {
                    break;
                }
            }
            OnMain(() => activity == null ? "" : Background() + Destroy());
            // Android ends the app's process, whatever threads the app still runs.
            System.Environment.Exit(0);
        }

        #region Commands

        private static string Run(List<string> words)
        {
            // allow and deny answer the system dialog that came first; other words, the app's alert
            if (words[0] == "answer" && words.Count > 1 && (words[1] == "allow" || words[1] == "deny"))
            {
                lock (dialogs)
                {
                    if (dialogs.Count == 0)
                    {
                        return "no system dialog";
                    }
                    var dialog = dialogs[0];
                    dialogs.RemoveAt(0);
                    dialog.Answer.SetResult(words[1] == "allow");
                    return "ok";
                }
            }
            return OnMain(() =>
            {
                switch (words[0])
                {
                    case "tap" when words.Count > 1: return Find(words[1], Tap);
                    case "type" when words.Count > 2: return Find(words[1], e => Set(e as Entry, Entry.TextProperty, words[2]));
                    case "pick" when words.Count > 2 && DateTime.TryParse(words[2], out var date): return Find(words[1], e => Set(e as DatePicker, DatePicker.DateProperty, date));
                    case "answer" when words.Count > 1: return Answer(words[1]);
                    case "back": return Back();
                    case "background": return Background();
                    case "foreground": return Foreground();
                    case "bluetooth" when words.Count > 1:
                        var adapter = Android.Bluetooth.BluetoothAdapter.DefaultAdapter;
                        return (words[1] == "on" ? adapter.Enable() : adapter.Disable()) ? "ok" : "refused";
                    case "wifi" when words.Count > 1: Phone.SetWifi(words[1] == "on"); return "ok";
                    case "location" when words.Count > 1: Phone.SetLocation(words[1] == "on"); return "ok";
                    case "datasaver" when words.Count > 1: Phone.SetDataSaver(words[1] == "on"); return "ok";
                    case "powersave" when words.Count > 1: Phone.SetPowerSave(words[1] == "on"); return "ok";
                    case "timezone" when words.Count > 1:
                        try { Phone.SetTimeZone(words[1]); return "ok"; }
                        catch (TimeZoneNotFoundException) { return "no such time zone: " + words[1]; }
                    case "locale" when words.Count > 1:
                        try { Phone.SetLocale(words[1]); return "ok"; }
                        catch (CultureNotFoundException) { return "no such locale: " + words[1]; }
                    case "shutdown": Phone.ShutDown(); return "ok";
                    case "implant" when words.Count > 2 && words[1] == "alert": implant.AlertStatus = Convert.ToByte(words[2], 16); return "ok";
                    case "implant" when words.Count > 1 && words[1] == "away": Phone.Peripherals.Remove(implant); return "ok";
                    case "implant" when words.Count > 1 && words[1] == "near":
                        if (!Phone.Peripherals.Contains(implant)) Phone.Peripherals.Add(implant);
                        return "ok";
                    case "show": shown = null; return "";
                    default: return Help;
                }
            });
        }

        private static string Tap(Element element)
        {
            switch (element)
            {
                case Button button:
                    if (!button.IsEnabled)
                    {
                        return "the button is disabled";
                    }
                    button.SendClicked();
                    return "ok";
                case Switch toggle:
                    return Set(toggle, Switch.IsToggledProperty, !toggle.IsToggled);
                case Cell cell when cell.Parent is ListView list:
                    list.NotifyRowTapped(((ITemplatedItemsView<Cell>)list).TemplatedItems.GetGlobalIndexOfItem(cell.BindingContext), cell);
                    return "ok";
            }
            for (var e = element; e != null; e = e.Parent)
            {
                var tap = (e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null)
                {
                    tap.SendTapped((View)e);
                    return "ok";
                }
            }
            return "nothing to tap there";
        }

        private static string Set(Element element, BindableProperty property, object value)
        {
            if (element == null)
            {
                return "that cannot take it";
            }
            element.SetValueFromRenderer(property, value);
            return "ok";
        }

        private static string Answer(string button)
        {
            var alert = activity?.Alerts.FirstOrDefault();
            if (alert == null)
            {
                return "no alert";
            }
            activity.Alerts.Remove(alert);
            alert.SetResult(button.Equals(alert.Accept, StringComparison.OrdinalIgnoreCase));
            return "ok";
        }

        /// <summary>
        /// The system's back button: it closes an alert, else goes to the page; a page that does not
        /// handle it sends the app to the background, as Android does with a launcher activity.
        /// </summary>
        private static string Back()
        {
            var alert = activity?.Alerts.FirstOrDefault();
            if (alert != null)
            {
                return Answer(alert.Cancel ?? "");
            }
            return Xamarin.Forms.Application.Current?.MainPage?.SendBackButtonPressed() == true ? "ok" : Background();
        }

        private static string Destroy()
        {
            system.CallActivityOnDestroy(activity);
            return "";
        }

        private static string Background()
        {
            if (activity == null)
            {
                return "the app is not open";
            }
            system.CallActivityOnPause(activity);
            system.CallActivityOnStop(activity);
            return "ok";
        }

        /// <summary>
        /// Brings the app to the front; the first time, the launcher icon's tap creates its activity.
        /// </summary>
        private static string Foreground()
        {
            if (activity == null)
            {
                activity = (FormsAppCompatActivity)Activator.CreateInstance(launcher);
                activity.Intent = new Intent(app, launcher);
                system.CallActivityOnCreate(activity, null);
            }
            system.CallActivityOnStart(activity);
            system.CallActivityOnResume(activity);
            return "ok";
        }

        /// <summary>
        /// Shows a system dialog (a permission, a system screen's prompt) and waits for the user.
        /// </summary>
        private static bool AskUser(string question)
        {
            var answer = new TaskCompletionSource<bool>();
            lock (dialogs)
            {
                dialogs.Add((question, answer));
            }
            Console.WriteLine($"[system dialog] {question}  (answer allow|deny)");
            return answer.Task.Result;
        }

        #endregion

        #region Screen

        /// <summary>
        /// Prints the screen whenever it differs from the last one printed.
        /// </summary>
        private static void Watch()
        {
            while (true)
            {
                var screen = OnMain(() => string.Join("\n", Items().Select(i => i.Line)));
                if (screen != shown)
                {
                    shown = screen;
                    Console.WriteLine(screen);
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// What is on screen, one line an element: the page, its visible labels, entries, buttons,
        /// switches, dates and list items, each with its AutomationId, then the alerts.
        /// </summary>
        private static List<(Element Element, string Text, string Line)> Items()
        {
            var items = new List<(Element, string, string)>();
            var page = activity?.ShownPage;
            if (page == null)
            {
                items.Add((null, null, "-- the app is in the background --"));
                return items;
            }
            items.Add((page, page.Title, $"== {page.GetType().Name} {page.Title} =="));
            Describe(page, items, "  ");
            foreach (var alert in activity.Alerts)
            {
                var buttons = string.Concat(new[] { alert.Accept, alert.Cancel }.Where(b => b != null).Select(b => $" [{b}]"));
                items.Add((null, null, $"[alert] {alert.Title}: {alert.Message} {buttons}"));
            }
            return items;
        }

        private static void Describe(Element element, List<(Element, string, string)> items, string indent)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            var tappable = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().Any() == true ? " (tap)" : "";
            var text = element switch
            {
                Button b => b.Text,
                Entry e => e.Text,
                Switch s => s.IsToggled ? "on" : "off",
                DatePicker d => (activity.GetRenderer(d) as DatePickerRenderer)?.Control.Text,
                WebView w => (activity.GetRenderer(w) as WebViewRenderer)?.Text,
                Label l => l.Text ?? l.FormattedText?.ToString(),
                TextCell c => c.Text,
                _ => null
            };
            var line = element switch
            {
                Button b => $"[{text}]" + (b.IsEnabled ? "" : " (disabled)"),
                Entry e => $"entry \"{text}\" ({e.Placeholder})",
                Switch _ => $"switch {text}",
                DatePicker _ => $"date {text}",
                WebView w => $"web {(w.Source as UrlWebViewSource)?.Url}: {text}",
                Label _ when !string.IsNullOrWhiteSpace(text) => text + tappable,
                Cell _ => "- " + text,
                _ => tappable.Length > 0 ? "(tap)" : null
            };
            if (line != null)
            {
                items.Add((element, text, indent + line + (string.IsNullOrEmpty(element.AutomationId) ? "" : "  #" + element.AutomationId)));
            }
            if (element is ListView list)
            {
                foreach (var cell in ((ITemplatedItemsView<Cell>)list).TemplatedItems)
                {
                    Describe(cell, items, indent + "  ");
                }
            }
            var children = element is ViewCell viewCell ? new Element[] { viewCell.View } : ((IElementController)element).LogicalChildren.ToArray();
            foreach (var child in children)
            {
                Describe(child, items, indent + (line != null ? "  " : ""));
            }
        }

        /// <summary>
        /// Acts on the first element on screen with the AutomationId, text or placeholder, else the first
        /// whose text holds the words.
        /// </summary>
        private static string Find(string target, Func<Element, string> act)
        {
            var items = Items().Where(i => i.Element != null).ToList();
            var element = items.FirstOrDefault(i => i.Element.AutomationId == target
                    || string.Equals(i.Text?.Trim(), target, StringComparison.OrdinalIgnoreCase)
                    || (i.Element as Entry)?.Placeholder == target).Element
                ?? items.FirstOrDefault(i => i.Text?.Contains(target, StringComparison.OrdinalIgnoreCase) == true).Element;
            return element == null ? "not on screen: " + target : act(element);
        }

        #endregion

        /// <summary>
        /// Runs the work on the main thread and waits for its result.
        /// </summary>
        private static T OnMain<T>(Func<T> work)
        {
            var result = new TaskCompletionSource<T>();
            new Handler(Looper.MainLooper).Post(() => result.SetResult(work()));
            return result.Task.Result;
        }

        /// <summary>
        /// The words of a command; double quotes hold words with spaces together.
        /// </summary>
        private static List<string> Words(string line) =>
            line.Split('"').SelectMany((part, i) => i % 2 == 1 ? new[] { part } : part.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
    }
}
