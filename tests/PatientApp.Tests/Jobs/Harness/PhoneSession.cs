// Job-test harness: runs the built stubs/Cloud and stubs/AndroidHost as child processes around a phone
// folder of its own, types commands into the host and waits for the text the host prints.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tests.Jobs.Harness
{
    /// <summary>
    /// One run of the program: the local cloud (127.0.0.1:5080, as config.json names it) and the phone host
    /// on a fresh phone folder, or on a copy of one that a fixture prepared.
    /// </summary>
    public sealed class PhoneSession : IDisposable
    {
        internal static readonly string Root = FindRoot(AppContext.BaseDirectory);
        // bin/<configuration>/<framework>, as the tests were built
        private static readonly string Build = Path.GetRelativePath(Path.Combine(Root, "tests", "PatientApp.Tests"), AppContext.BaseDirectory);

        private readonly StringBuilder cloudOutput = new StringBuilder();
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process cloud;
        private Process host;
        private string app = Dll("AndroidHost");
        private int cursor;
        private int cloudCursor;

        /// <summary>Starts the cloud, then the host on a new phone folder (a copy of <paramref name="copyOf"/> if given).</summary>
        public PhoneSession(string copyOf = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            if (copyOf != null)
            {
                Copy(copyOf, Folder);
            }
            cloud = Run(Dll("Cloud"), "", cloudOutput);
            try
            {
                Wait(cloudOutput, 0, "Now listening on", 30, cloud);
            }
            catch
            {
                cloud.Kill(true);
                throw;
            }
            Start();
        }

        /// <summary>The phone's storage: what the app keeps between starts.</summary>
        public string Folder { get; }

        /// <summary>
        /// Starts the host on the phone folder (after <see cref="Stop"/>: a second start of the app), or, with
        /// "boot" or "update", the app's process for that broadcast alone (then "foreground" opens the app).
        /// With a version, the app built at that version is installed first, as an update, and later starts run it.
        /// </summary>
        public void Start(string broadcast = null, string version = null)
        {
            if (version != null)
            {
                app = BuildAt(version);
            }
            lock (output)
            {
                cursor = output.Length;
            }
            host = Run(app, "\"" + Folder + "\" " + broadcast, output);
        }

        /// <summary>Types "quit" and waits for the host to end; the phone folder then holds what the app saved.</summary>
        public void Stop()
        {
            if (host != null && !host.HasExited)
            {
                host.StandardInput.WriteLine("quit");
                if (!host.WaitForExit(20000))
                {
                    host.Kill(true);
                }
            }
            host?.WaitForExit();
        }

        /// <summary>Types one command and returns the host's answer to it (the line after "> ").</summary>
        public string Send(string command)
        {
            int from;
            lock (output)
            {
                from = output.Length;
            }
            host.StandardInput.WriteLine(command);
            var printed = Wait(output, Math.Max(0, from - 1), "\n> ", 30, host).TrimEnd('\n');
            return printed.Substring(printed.LastIndexOf('\n') + 3);
        }

        /// <summary>Types the command until the host answers "ok" (the target is on screen and enabled, the dialog up).</summary>
        public void Do(string command, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string answer;
            while ((answer = Send(command)) != "ok")
            {
                if (DateTime.UtcNow > until)
                {
                    throw new TimeoutException($"'{command}' answered '{answer}' for {seconds}s; the host printed:\n{Printed()}");
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Waits until this run of the host prints the text after what the previous wait matched; returns what
        /// it printed from there through the end of the matching line.
        /// </summary>
        public string WaitFor(string text, int seconds = 30) => WaitAfter(output, ref cursor, text, seconds, host);

        /// <summary>As <see cref="WaitFor"/>, for what the cloud prints (what it received and sent).</summary>
        public string WaitForCloud(string text, int seconds = 30) => WaitAfter(cloudOutput, ref cloudCursor, text, seconds, cloud);

        /// <summary>The phone's id, as the cloud printed it when the phone asked its hub for messages.</summary>
        public string AzureId() => Regex.Match(WaitForCloud("/messages/deviceBound"), @"/devices/([^/]+)/messages/deviceBound").Groups[1].Value;

        /// <summary>Waits until the condition holds; after the seconds given, fails with the text.</summary>
        public static void WaitUntil(Func<bool> condition, int seconds, string failure)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                {
                    throw new TimeoutException(failure);
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>Everything the host printed so far.</summary>
        public string Printed()
        {
            lock (output)
            {
                return output.ToString();
            }
        }

        /// <summary>Everything the cloud printed so far.</summary>
        public string CloudPrinted()
        {
            lock (cloudOutput)
            {
                return cloudOutput.ToString();
            }
        }

        public void Dispose()
        {
            Stop();
            cloud.Kill(true);
            cloud.WaitForExit();
            try
            {
                Directory.Delete(Folder, true);
                Directory.Delete(Folder + "-app", true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Copies a phone folder's files.</summary>
        internal static void Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        #region Processes

        private static string Dll(string project) => Path.Combine(Root, "stubs", project, Build, project + ".dll");

        /// <summary>
        /// Builds stubs/AndroidHost with the app at the version given into a folder beside the phone's, so the
        /// usual build stays as it is; returns its dll.
        /// </summary>
        private string BuildAt(string version)
        {
            var configuration = Path.GetFileName(Path.GetDirectoryName(Build));
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                $"build stubs/AndroidHost -c {configuration} -p:Version={version} -p:NuGetAudit=false -nodeReuse:false --artifacts-path \"{Folder}-app\"")
            {
                WorkingDirectory = Root,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // Offline, from the packages the tests were restored with: the platform tests move HOME, and with it
            // the default package folder, to a folder of their own.
            var assets = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "tests", "PatientApp.Tests", "obj", "project.assets.json")));
            info.Environment["NUGET_PACKAGES"] = assets.RootElement.GetProperty("packageFolders").EnumerateObject().First().Name;
            var build = Process.Start(info);
            var printed = build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            if (build.ExitCode != 0)
            {
                throw new InvalidOperationException("the build at version " + version + " failed:\n" + printed);
            }
            return Path.Combine(Folder + "-app", "bin", "AndroidHost", configuration.ToLowerInvariant(), "AndroidHost.dll");
        }

        private static Process Run(string dll, string arguments, StringBuilder into)
        {
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", $"\"{dll}\" {arguments}")
            {
                WorkingDirectory = Root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // The Application Insights SDK's setting, as the README's start command gives it: logs go to the local cloud.
            info.Environment["APPLICATIONINSIGHTS_CONNECTION_STRING"] = "InstrumentationKey=local;IngestionEndpoint=http://127.0.0.1:5080/";
            var process = new Process { StartInfo = info };
            DataReceivedEventHandler append = (sender, e) =>
            {
                lock (into)
                {
                    into.Append(e.Data).Append('\n');
                }
            };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static string WaitAfter(StringBuilder into, ref int from, string text, int seconds, Process process)
        {
            var printed = Wait(into, from, text, seconds, process);
            from += printed.Length;
            return printed;
        }

        /// <summary>The text from <paramref name="from"/> through the end of the line where the text first shows.</summary>
        private static string Wait(StringBuilder into, int from, string text, int seconds, Process process)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                string all;
                lock (into)
                {
                    all = into.ToString();
                }
                var at = all.IndexOf(text, from, StringComparison.Ordinal);
                var end = at < 0 ? -1 : all.IndexOf('\n', at + text.Length);
                if (end >= 0)
                {
                    return all.Substring(from, end + 1 - from);
                }
                if (DateTime.UtcNow > until || process.HasExited)
                {
                    throw new TimeoutException($"'{text}' was not printed within {seconds}s; printed:\n{all.Substring(from)}");
                }
                Thread.Sleep(100);
            }
        }

        private static string FindRoot(string folder) =>
            File.Exists(Path.Combine(folder, "PatientApp.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/', '\\')));

        #endregion
    }
}
