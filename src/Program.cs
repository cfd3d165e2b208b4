using System;
using System.Windows.Forms;

namespace PBTikArenaLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Starts the launcher's single window on an STA thread, as Windows Forms requires.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.Run(new LauncherForm());
        }
    }
}
