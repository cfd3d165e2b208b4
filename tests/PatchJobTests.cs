/*
 * Tests the full client install, the patch check that replaces changed files, cancelling both with
 * Batal, and the archive download's URL, hash and resume rules. UI tests run the window against a
 * StubServer from StartServer, whose patch and client folders are copies of NewClientDir. Because
 * of this, the manifest lists four files. Service tests call PatchService.InstallFullClientAsync
 * directly, with a no-op progress callback and CancellationToken.None.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PBTikArenaLauncher;
using Xunit;
using static LauncherTests.Harness;

namespace LauncherTests
{
    /// <summary>
    /// The client install, the patch check and their cancel, against the arena stand-in.
    /// </summary>
    public class PatchJobTests
    {
        /// <summary>
        /// The status label must take this colour when an operation is cancelled.
        /// </summary>
        private static readonly Color Amber = Color.FromArgb(245, 158, 11);

        [Fact]
        public void InstallClientIntoEmptyFolderThenPlay()
        {
            OnUi(() =>
            {
                // The target folder name holds a space and is never created beforehand, so the
                // install itself must create it.
                string url, dir = Path.Combine(NewDir(), "PB TIK Arena");
                using (StartServer(out url))
                {
                    WriteIni(url, dir);
                    using (LauncherForm form = Show())
                    {
                        // Before installing, the start-up check must report that the target folder
                        // has no client.
                        PumpUntil(() => Label(form, "_lblPatchStatus") == "Client belum terpasang di folder target.");
                        Click(form, "INSTALL CLIENT");
                        // The install is judged finished when the detail shows the four-file
                        // manifest with zero updates, since the unpacked client already matches
                        // the patch folder.
                        PumpUntil(() => Label(form, "_lblPatchDetail") == "Total file manifest: 4 | Diperbarui: 0");
                        Assert.True(File.Exists(Path.Combine(dir, "PBConfig.exe")));
                        // After success the .part file is gone, and a .url shortcut on the test
                        // desktop points at the file URI of PointBlank.exe.
                        Assert.False(File.Exists(Path.Combine(dir, "client.zip.part")));
                        Assert.Contains(new Uri(Path.Combine(dir, "PointBlank.exe")).AbsoluteUri, File.ReadAllText(Path.Combine(Desktop, "PB TIK Arena.url")));
                        Assert.Contains("terdeteksi", Label(form, "_lblClientState"));

                        // PLAY GAME is clicked only once the form is no longer busy, so the click
                        // does not land while the install's work still holds the form.
                        PumpUntil(() => Find(form, "PLAY GAME") != null && !Field<bool>(form, "_isBusy"));
                        Click(form, "PLAY GAME");
                        PumpUntil(() => File.Exists(Path.Combine(dir, "PointBlank.launch.txt")));
                    }
                }
            });
        }

        [Fact]
        public void PatchCheckReplacesChangedAndMissingFilesThenFindsNoneToReplace()
        {
            OnUi(() =>
            {
                string url, patch = NewClientDir(), dir = NewClientDir();
                // Two of the four files now differ from the patch folder: PBConfig.exe has the
                // wrong content and msvcr120.dll is missing. The start-up check must therefore
                // report 2 updated.
                File.WriteAllText(Path.Combine(dir, "PBConfig.exe"), "rusak");
                File.Delete(Path.Combine(dir, "msvcr120.dll"));
                using (StartServer(out url, "", patch))
                {
                    WriteIni(url, dir);
                    using (LauncherForm form = Show())
                    {
                        PumpUntil(() => Label(form, "_lblPatchDetail") == "Total file manifest: 4 | Diperbarui: 2");
                        Assert.Equal(File.ReadAllBytes(Path.Combine(patch, "PBConfig.exe")), File.ReadAllBytes(Path.Combine(dir, "PBConfig.exe")));
                        Assert.True(File.Exists(Path.Combine(dir, "msvcr120.dll")));

                        // A second check over the repaired folder finds all four files matching
                        // and updates none.
                        Click(form, "Cek Update");
                        PumpUntil(() => Label(form, "_lblPatchDetail") == "Total file manifest: 4 | Diperbarui: 0");
                    }
                }
            });
        }

        [Fact]
        public void BatalStopsInstallAndPatchCheckWithAmberMessage()
        {
            OnUi(() =>
            {
                // This server takes each request and never answers, so each operation is still
                // running at the Batal click; a quick answer could end it before the click.
                TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                string dir = NewDir();
                // The ini points at the silent listener's port.
                WriteIni("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, dir);
                using (LauncherForm form = Show())
                {
                    // Setting _lastStatus by reflection gives INSTALL CLIENT an archive URL
                    // without a status answer, which this server never sends.
                    typeof(LauncherForm).GetField("_lastStatus", BindingFlags.NonPublic | BindingFlags.Instance)
                        .SetValue(form, new ServerStatusInfo { Reachable = true, ClientArchiveUrl = "/files/client.zip" });
                    Click(form, "INSTALL CLIENT");
                    // Batal is clicked straight after INSTALL CLIENT. The expected message and the
                    // amber colour mark the download as stopped, and no client is present
                    // afterwards.
                    Click(form, "Batal");
                    PumpUntil(() => Label(form, "_lblPatchStatus") == "Download client dijeda/dibatalkan (.part disimpan untuk resume).");
                    Assert.Equal(Amber, Field<Control>(form, "_lblPatchStatus").ForeColor);
                    Assert.False(PatchService.IsClientPresent(dir));

                    // The patch check that a folder change starts.
                    typeof(LauncherForm).GetMethod("RunPatchCheckAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                    // Cancelling the patch check must leave the install folder without any files.
                    Click(form, "Batal");
                    PumpUntil(() => Label(form, "_lblPatchStatus") == "Pemeriksaan / download patch dibatalkan.");
                    Assert.Empty(Directory.GetFiles(dir));
                }
                silent.Stop();
            });
        }

        [Fact]
        public async Task InstallRefusesMissingUrlAndMissingRequiredHashBeforeDownloading()
        {
            string dir = NewDir();
            WriteIni("http://127.0.0.1:1", dir);
            using (PatchService service = new PatchService())
            {
                // A null archive URL is refused with InvalidOperationException, and so is a
                // required hash given as empty.
                await Assert.ThrowsAsync<InvalidOperationException>(() => service.InstallFullClientAsync(dir, null, null, false, p => { }, CancellationToken.None));
                await Assert.ThrowsAsync<InvalidOperationException>(() => service.InstallFullClientAsync(dir, "/files/client.zip", "", true, p => { }, CancellationToken.None));
            }
        }

        [Fact]
        public async Task WrongArchiveHashDeletesPartAndLeavesNoClient()
        {
            string url, dir = NewDir();
            using (StartServer(out url))
            {
                WriteIni(url, dir);
                using (PatchService service = new PatchService())
                {
                    // The hash has the length of a SHA-256 hex string but does not match the
                    // served archive, so the install must throw InvalidDataException.
                    await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallFullClientAsync(dir, "/files/client.zip", new string('0', 64), true, p => { }, CancellationToken.None));
                }
            }
            // The failed install must remove its .part file and leave the folder empty.
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public async Task InstallResumesPartWithRangeRequest()
        {
            string url, dir = NewDir();
            // StubServer runs in this process and writes its request lines to Console.Out, so a
            // StringWriter captures them. The finally restores the console even if the install
            // throws.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            using (StartServer(out url))
            {
                WriteIni(url, dir);
                using (PatchService service = new PatchService())
                {
                    ServerStatusInfo status = await service.FetchStatusAsync(CancellationToken.None);
                    // The archive is fetched whole to learn its length, and its first half is
                    // written as a .part file.
                    byte[] archive = new WebClient().DownloadData(status.ClientArchiveUrl);
                    File.WriteAllBytes(Path.Combine(dir, "client.zip.part"), archive.Take(archive.Length / 2).ToArray());
                    Console.SetOut(log);
                    try
                    {
                        await service.InstallFullClientAsync(dir, status.ClientArchiveUrl, status.ClientArchiveSha256, true, p => { }, CancellationToken.None);
                    }
                    finally
                    {
                        Console.SetOut(console);
                    }
                    // The resume must request from the half-way byte. For a 1000-byte archive, the
                    // part holds 500 bytes and the request line contains bytes=500-.
                    Assert.Contains("GET /files/client.zip bytes=" + archive.Length / 2 + "-", log.ToString());
                    Assert.True(PatchService.IsClientPresent(dir));
                }
            }
        }
    }
}
