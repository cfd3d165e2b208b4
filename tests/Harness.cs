using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using ArenaServer;
using PBTikArenaLauncher;
using Xunit;

// One launcher.ini and one display serve every test, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LauncherTests
{
    /// <summary>
    /// Drives the launcher as its user does: settings go into the launcher.ini beside the
    /// launcher, the form is shown, buttons are found by their text and clicked, and messages are
    /// pumped until the result shows.
    /// </summary>
    internal static class Harness
    {
        /// <summary>
        /// Mono posts the form's await continuations to the thread that first made a Windows
        /// Forms synchronization context, so every window of the tests lives on this one thread.
        /// </summary>
        private static readonly BlockingCollection<Action> UiQueue = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            BlockingCollection<Action> queue = new BlockingCollection<Action>();
            Thread ui = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action work in queue.GetConsumingEnumerable()) work();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return queue;
        }

        /// <summary>
        /// Runs a test's body on the UI thread and rethrows its failure.
        /// </summary>
        public static void OnUi(Action body)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                UiQueue.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Mono reads the desktop folder from XDG_DESKTOP_DIR, so shortcuts land in a test folder.
        /// </summary>
        public static readonly string Desktop = UseTestDesktop();

        private static string UseTestDesktop()
        {
            string dir = NewDir();
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", dir);
            return dir;
        }

        public static string Ini => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.ini");

        public static void WriteIni(string serverUrl, string installDir)
        {
            File.WriteAllText(Ini, "[Launcher]\nServerUrl=" + serverUrl + "\nInstallPath=" + installDir + "\n");
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pbtik-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A client folder as the game ships it: the game stand-in under the game's and the
        /// settings tool's names, and the two VC++ DLLs as blank files.
        /// </summary>
        public static string NewClientDir()
        {
            string dir = NewDir();
            string game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PointBlank.exe");
            File.Copy(game, Path.Combine(dir, "PointBlank.exe"));
            File.Copy(game, Path.Combine(dir, "PBConfig.exe"));
            File.WriteAllText(Path.Combine(dir, "msvcr120.dll"), "");
            File.WriteAllText(Path.Combine(dir, "msvcp120.dll"), "");
            return dir;
        }

        /// <summary>
        /// Starts the arena stand-in on a free loopback port with a data file of one account;
        /// `extra` adds or overrides status keys, e.g. ",\"ClientArchiveUrl\":\"...\"".
        /// </summary>
        public static StubServer StartServer(out string url, string extra = "", string patchDir = null, string clientDir = null)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string data = Path.Combine(NewDir(), "arena.json");
            File.WriteAllText(data, "{\"AuthOnline\":true,\"GameOnline\":false,\"BattleOnline\":true,\"OnlinePlayers\":1234," +
                "\"PatchVersion\":\"2.0.1\",\"RequireClientArchiveSha256\":true,\"Accounts\":[{\"Username\":\"tester\"," +
                "\"Password\":\"benar\",\"PlayerName\":\"Penguji\",\"RankName\":\"Kopral\",\"Cash\":1234567,\"Gp\":8900}]" + extra + "}");
            url = "http://127.0.0.1:" + port;
            return new StubServer(port, data, patchDir ?? NewClientDir(), clientDir ?? NewClientDir());
        }

        /// <summary>
        /// Shows a new window, as the launcher's start does; `beforeShow` sees it while its
        /// start-up texts still stand.
        /// </summary>
        public static LauncherForm Show(Action<LauncherForm> beforeShow = null)
        {
            LauncherForm form = new LauncherForm();
            beforeShow?.Invoke(form);
            form.Show();
            return form;
        }

        public static void PumpUntil(Func<bool> done, int seconds = 20)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done(), "timed out");
        }

        public static Control Find(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c.Text == text) return c;
                Control inner = Find(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        public static void Click(Control root, string text)
        {
            ((Button)Find(root, text)).PerformClick();
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static string Label(LauncherForm form, string name) => Field<Control>(form, name).Text;

        public static string Badge(LauncherForm form, string name) => Field<string>(Field<Control>(form, name), "_value");
    }
}
