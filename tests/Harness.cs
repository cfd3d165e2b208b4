using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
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
        /// Shows a new window, as the launcher's start does; `beforeShow` sees it while its
        /// start-up texts still stand.
        /// </summary>
        public static LauncherForm Show(Action<LauncherForm> beforeShow = null)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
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
    }
}
