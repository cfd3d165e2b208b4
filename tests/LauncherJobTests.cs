/*
 * Tests the launcher's local jobs: reading launcher.ini at start, saving and detecting the install
 * folder, starting the game and PBConfig from that folder, the VC++ 2013 DLL check with its winget
 * install, and the portal addresses. Window tests run inside OnUi, so the form and its await
 * continuations share the Harness UI thread. Tests that only call PatchService run on the test
 * thread. Each test writes launcher.ini first, because the form and PatchService take their server
 * URL and install folder from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using PBTikArenaLauncher;
using Xunit;
using static LauncherTests.Harness;

namespace LauncherTests
{
    /// <summary>
    /// The window's local jobs. Port 1 on the loopback refuses at once, so the status poll and
    /// the patch check that start with the window end quickly.
    /// </summary>
    public class LauncherJobTests
    {
        private const string NoServer = "http://127.0.0.1:1";

        [Fact]
        public void WindowStartsAndShowsServerUrlFromIni()
        {
            OnUi(() =>
            {
                WriteIni(NoServer + "/", NewDir());
                // The trailing slash written to the ini must be gone from the detail text.
                // beforeShow reads the text before Show, so later status text cannot replace it
                // first.
                using (LauncherForm form = Show(f => Assert.Equal("Server API: " + NoServer, Label(f, "_lblPatchDetail"))))
                {
                    Assert.True(form.Visible);
                }
            });
        }

        [Fact]
        public void SavedInstallFolderIsShownAtNextStartWithItsPresence()
        {
            OnUi(() =>
            {
                string client = NewClientDir();
                WriteIni(NoServer, NewDir());
                // SaveInstallPath rewrites the ini, and the next assert proves that the ServerUrl
                // line survives the rewrite.
                new PatchService().SaveInstallPath(client);
                Assert.Contains("ServerUrl=" + NoServer, File.ReadAllText(Ini));
                using (LauncherForm form = Show())
                {
                    Assert.Equal(client, Field<TextBox>(form, "_txtInstallPath").Text);
                    // With the four shipped files in the folder, the state label reports the
                    // client as present and a PLAY GAME button is offered.
                    Assert.Contains("terdeteksi", Label(form, "_lblClientState"));
                    Assert.NotNull(Find(form, "PLAY GAME"));
                }

                // An ini with no InstallPath key makes DetectInitialInstallPath fall back to a
                // Client folder beside the launcher, and an empty folder counts as no client.
                File.WriteAllText(Ini, "ServerUrl=" + NoServer + "\n");
                string fallback = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Client");
                Assert.Equal(fallback, new PatchService().DetectInitialInstallPath());
                Assert.False(PatchService.IsClientPresent(NewDir()));
            });
        }

        [Fact]
        public void PlayGameStartsTheGameInItsFolder()
        {
            OnUi(() =>
            {
                string client = NewClientDir();
                WriteIni(NoServer, client);
                using (LauncherForm form = Show())
                {
                    // The start-up patch check fails at once here; its text would hide the launch's.
                    PumpUntil(() => Label(form, "_lblPatchStatus") == "Gagal cek / unduh patch.");
                    Click(form, "PLAY GAME");
                    string log = Path.Combine(client, "PointBlank.launch.txt");
                    PumpUntil(() => Label(form, "_lblPatchStatus").Contains("diluncurkan"));
                    // The log may exist before its cwd line is written, so the wait checks its
                    // content. The line shows that the game was started with its install folder as
                    // working directory.
                    PumpUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("cwd: "));
                    Assert.Contains("cwd: " + client, File.ReadAllText(log));
                }
            });
        }

        [Fact]
        public void VcRedistCheckListsDllsMissingFromFolderAndWingetStarts()
        {
            string dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "msvcr120.dll"), "");
            List<string> missing;
            // Only msvcr120.dll is present, so the check fails and names exactly the one missing
            // DLL. Once both DLLs exist, it passes with an empty list.
            Assert.False(PatchService.CheckVcRedist2013X86(dir, out missing));
            Assert.Equal(new[] { "msvcp120.dll" }, missing);
            File.WriteAllText(Path.Combine(dir, "msvcp120.dll"), "");
            Assert.True(PatchService.CheckVcRedist2013X86(dir, out missing));
            Assert.Empty(missing);

            string error;
            // With no winget on PATH the install cannot start, and the error text names winget.
            Assert.False(PatchService.TryStartVcRedist2013Install(out error));
            Assert.Contains("winget", error);

            string bin = NewDir(), record = Path.Combine(bin, "winget.txt");
            // A shell script named winget records its arguments in winget.txt. chmod makes it
            // executable, and putting its folder first on PATH makes it the winget that is found.
            File.WriteAllText(Path.Combine(bin, "winget"), "#!/bin/sh\necho \"$@\" > " + record + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "winget")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Assert.True(PatchService.TryStartVcRedist2013Install(out error));
                // The recorded arguments appear only after the started script has run, so the test
                // polls for them.
                PumpUntil(() => File.Exists(record) && File.ReadAllText(record).Length > 0);
                Assert.Contains("--id Microsoft.VCRedist.2013.x86", File.ReadAllText(record));
            }
            finally
            {
                // PATH is restored even on failure, so later tests do not find the fake winget.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void SettingButtonStartsPbConfigFromInstallFolder()
        {
            OnUi(() =>
            {
                string client = NewClientDir();
                WriteIni(NoServer, client);
                using (LauncherForm form = Show())
                {
                    // The test expects the started program to write PBConfig.launch.txt in the
                    // install folder, together with its working directory.
                    Click(form, "Setting (PBConfig)");
                    string log = Path.Combine(client, "PBConfig.launch.txt");
                    PumpUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("cwd: "));
                    Assert.Contains("cwd: " + client, File.ReadAllText(log));
                }
            });
        }

        [Fact]
        public void PortalButtonsOpenRegisterAndFrontPageOfServer()
        {
            // Under Mono the shell opens no browser, so the click would end in a modal box; the
            // addresses the two buttons open are checked at the service.
            WriteIni(NoServer + "/", NewDir());
            PatchService service = new PatchService();
            // A trailing slash in the ini gives no doubled slash when a path is joined.
            Assert.Equal(NoServer + "/register", service.BuildUrl("/register"));
            Assert.Equal(NoServer + "/", service.BuildUrl("/"));
        }
    }
}
