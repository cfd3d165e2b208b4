/*
 * Every network, disk and process call of the launcher. Settings live in `launcher.ini` beside the
 * launcher: `ServerUrl` names the arena server, and `InstallPath` and `LastUsername` are written
 * back by the launcher itself. The instance members talk to the server over one `HttpClient`; the
 * static helpers only touch the install folder and start other programs.
 *
 * The server's API, whose JSON fields carry the names of the records in Models.cs:
 *   GET  /api/status          a ServerStatusInfo
 *   POST /api/login           {"Username","Password"}, answered by a LoginResult
 *   GET  /api/patch/manifest  {"Version","Files":[ManifestEntry, ...]}
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PBTikArenaLauncher
{
    public sealed class PatchService : IDisposable
    {
        /// <summary>
        /// The patch manifest as the server sends it.
        /// </summary>
        private sealed class PatchManifest
        {
            public string Version { get; set; }
            public List<ManifestEntry> Files { get; set; }
        }

        private const string GameExe = "PointBlank.exe";
        /// <summary>
        /// The two runtime DLLs of the Visual C++ 2013 x86 redistributable that the game loads.
        /// </summary>
        private static readonly string[] VcRedist2013Dlls = { "msvcr120.dll", "msvcp120.dll" };
        private const string VcRedistDownloadUrl = "https://aka.ms/highdpimfc2013x86enu";
        private const double MegaByte = 1024 * 1024;

        /// <summary>
        /// The settings file sits in the launcher's own folder, as the form's hint tells the user.
        /// </summary>
        private readonly string _iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.ini");
        private readonly HttpClient _http = new HttpClient();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>
        /// Reads `ServerUrl` from `launcher.ini` once; a missing file or key leaves `BaseUrl`
        /// empty, so every request then fails as unreachable.
        /// </summary>
        public PatchService()
        {
            BaseUrl = (ReadSetting("ServerUrl") ?? "").TrimEnd('/');
        }

        /// <summary>
        /// The server's root address without a trailing slash, e.g. "http://127.0.0.1:8787".
        /// </summary>
        public string BaseUrl { get; private set; }

        /// <summary>
        /// Joins a path that starts with "/" to `BaseUrl`, so "/register" gives the portal's
        /// registration page and "/" its front page.
        /// </summary>
        public string BuildUrl(string path)
        {
            return BaseUrl + path;
        }

        /// <summary>
        /// The folder saved by `SaveInstallPath` at an earlier start, else the "Client" folder
        /// beside the launcher. Whether the folder exists is left to the caller.
        /// </summary>
        public string DetectInitialInstallPath()
        {
            string saved = ReadSetting("InstallPath");
            return string.IsNullOrWhiteSpace(saved) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Client") : saved;
        }

        /// <summary>
        /// Writes the chosen folder to `launcher.ini`; a write error reaches the caller, which
        /// warns and keeps the folder for this session.
        /// </summary>
        public void SaveInstallPath(string path)
        {
            WriteSetting("InstallPath", path);
        }

        /// <summary>
        /// The username of the last successful login, or an empty string when none is saved.
        /// </summary>
        public string LoadLastUsername()
        {
            return ReadSetting("LastUsername") ?? "";
        }

        /// <summary>
        /// A client counts as present when the game executable stands in the folder.
        /// </summary>
        public static bool IsClientPresent(string dir)
        {
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, GameExe));
        }

        /// <summary>
        /// Windows loads a program's DLLs from its own folder before the system folder, so each DLL
        /// counts as found in the install folder or in the system's 32-bit folder (SysWOW64 on a
        /// 64-bit Windows). `missing` lists those found in neither; true when it is empty.
        /// </summary>
        public static bool CheckVcRedist2013X86(string dir, out List<string> missing)
        {
            string systemX86 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
            missing = new List<string>();
            foreach (string dll in VcRedist2013Dlls)
            {
                bool inSystem = systemX86.Length > 0 && File.Exists(Path.Combine(systemX86, dll));
                if (!inSystem && !File.Exists(Path.Combine(dir, dll)))
                {
                    missing.Add(dll);
                }
            }
            return missing.Count == 0;
        }

        /// <summary>
        /// Starts winget with the redistributable's package id and does not wait for it. False with
        /// an Indonesian error text when winget cannot be started, e.g. where it is not installed.
        /// </summary>
        public static bool TryStartVcRedist2013Install(out string error)
        {
            return TryStart(new ProcessStartInfo("winget", "install --id Microsoft.VCRedist.2013.x86 -e --accept-package-agreements --accept-source-agreements") { UseShellExecute = true },
                "Gagal menjalankan winget: ", out error);
        }

        /// <summary>
        /// Opens Microsoft's download page for the redistributable in the default browser through
        /// the shell; false with an error text when the shell cannot open it.
        /// </summary>
        public static bool OpenVcRedistDownloadPage(out string error)
        {
            return TryStart(new ProcessStartInfo(VcRedistDownloadUrl) { UseShellExecute = true },
                "Gagal membuka halaman download " + VcRedistDownloadUrl + ": ", out error);
        }

        /// <summary>
        /// Starts the game executable with the install folder as its working directory, off the UI
        /// thread. A failure to start faults the task, so the form's catch shows it.
        /// </summary>
        public static Task LaunchGameAsync(string dir)
        {
            return Task.Run(() =>
            {
                using (Process.Start(new ProcessStartInfo(Path.Combine(dir, GameExe)) { WorkingDirectory = dir, UseShellExecute = false }))
                {
                }
            });
        }

        /// <summary>
        /// Asks the server for its status and never throws for a network or server error: an
        /// unreachable server or an error answer gives `Reachable` false with `ErrorMessage` set.
        /// The client archive URL is resolved against `BaseUrl`, and one on another origin
        /// (scheme, host or port) sets `SecurityBlocked`, so the install stops before any download.
        /// </summary>
        public async Task<ServerStatusInfo> FetchStatusAsync(CancellationToken token)
        {
            try
            {
                using (HttpResponseMessage resp = await _http.GetAsync(BuildUrl("/api/status"), token))
                {
                    string body = await resp.Content.ReadAsStringAsync();
                    if (!resp.IsSuccessStatusCode)
                    {
                        return new ServerStatusInfo { ErrorMessage = "Server menjawab HTTP " + (int)resp.StatusCode + "." };
                    }
                    ServerStatusInfo status = _json.Deserialize<ServerStatusInfo>(body);
                    status.Reachable = true;
                    if (!string.IsNullOrWhiteSpace(status.ClientArchiveUrl))
                    {
                        Uri archive = ResolveUrl(status.ClientArchiveUrl);
                        status.ClientArchiveUrl = archive.AbsoluteUri;
                        if (Uri.Compare(archive, new Uri(BaseUrl), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            status.SecurityBlocked = true;
                            status.ErrorMessage = "URL paket client (" + archive.GetLeftPart(UriPartial.Authority) + ") tidak satu origin dengan server " + BaseUrl + "; ditolak oleh kebijakan same-origin.";
                        }
                    }
                    return status;
                }
            }
            catch (Exception ex)
            {
                return new ServerStatusInfo { ErrorMessage = "Server tidak dapat dihubungi: " + ex.Message };
            }
        }

        /// <summary>
        /// Empty fields fail at once without a request. Otherwise the server checks the password
        /// and answers with the account's own data, or with its reason for refusing; a success
        /// saves the username for the next start. Never throws, since the form's login has no
        /// catch.
        /// </summary>
        public async Task<LoginResult> LoginAsync(string username, string password, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                return new LoginResult { Message = "Username dan password wajib diisi." };
            }
            try
            {
                string request = _json.Serialize(new Dictionary<string, string> { { "Username", username }, { "Password", password } });
                using (HttpResponseMessage resp = await _http.PostAsync(BuildUrl("/api/login"), new StringContent(request, Encoding.UTF8, "application/json"), token))
                {
                    LoginResult result = _json.Deserialize<LoginResult>(await resp.Content.ReadAsStringAsync());
                    if (string.IsNullOrEmpty(result.Message))
                    {
                        result.Message = "Login ditolak server (HTTP " + (int)resp.StatusCode + ").";
                    }
                    if (result.Success)
                    {
                        WriteSetting("LastUsername", username);
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                return new LoginResult { Message = "Gagal menghubungi server autentikasi: " + ex.Message };
            }
        }

        /// <summary>
        /// Reads the manifest and replaces each file of the install folder that is missing or
        /// differs from its entry in size or SHA-256: the download goes to a ".part" file, is checked
        /// against the entry's hash and then moved over the old file. The token cancels it with an
        /// `OperationCanceledException`; a bad answer or hash throws, and the form shows the message.
        /// </summary>
        public async Task<PatchSummary> CheckAndApplyPatchesAsync(string installDir, Action<ProgressInfo> progress, CancellationToken token)
        {
            progress(new ProgressInfo { StatusText = "Memeriksa manifest patch...", DetailText = BuildUrl("/api/patch/manifest") });
            string body;
            using (HttpResponseMessage resp = await _http.GetAsync(BuildUrl("/api/patch/manifest"), token))
            {
                resp.EnsureSuccessStatusCode();
                body = await resp.Content.ReadAsStringAsync();
            }
            PatchManifest manifest = _json.Deserialize<PatchManifest>(body);
            int updated = 0;
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                ManifestEntry entry = manifest.Files[i];
                string target = Path.Combine(installDir, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                int percent = i * 100 / manifest.Files.Count;
                string status = string.Format("Memeriksa file {0}/{1}: {2}", i + 1, manifest.Files.Count, entry.RelativePath);
                progress(new ProgressInfo { Percent = percent, StatusText = status, DetailText = "Verifikasi SHA-256..." });
                if (File.Exists(target) && new FileInfo(target).Length == entry.Size && await HasSha256Async(target, entry.Sha256))
                {
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                string part = target + ".part";
                await DownloadAsync(entry.DownloadUrl, part, false, percent, (i + 1) * 100 / manifest.Files.Count, status, progress, token);
                if (!await HasSha256Async(part, entry.Sha256))
                {
                    File.Delete(part);
                    throw new InvalidDataException("SHA-256 file patch " + entry.RelativePath + " tidak cocok dengan manifest.");
                }
                File.Delete(target);
                File.Move(part, target);
                updated++;
            }
            return new PatchSummary
            {
                Version = manifest.Version,
                TotalFiles = manifest.Files.Count,
                UpdatedFiles = updated,
                Message = updated == 0 ? "Client sudah versi terbaru (" + manifest.Version + ")." : "Patch " + manifest.Version + " terpasang: " + updated + " file diperbarui."
            };
        }

        /// <summary>
        /// Downloads the client archive to "client.zip.part" in the install folder; a cancel keeps
        /// the part and the next call resumes it with a Range request, starting over when the server
        /// answers 200. A hash that differs from the expected one deletes the part and throws. The
        /// archive is then extracted over the install folder and a desktop shortcut is written as a
        /// plain ".url" file.
        /// </summary>
        public async Task InstallFullClientAsync(string installDir, string archiveUrl, string expectedSha256, bool requireSha256, Action<ProgressInfo> progress, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(archiveUrl))
            {
                throw new InvalidOperationException("Server tidak memberikan URL paket client.");
            }
            if (requireSha256 && string.IsNullOrWhiteSpace(expectedSha256))
            {
                throw new InvalidOperationException("Server mewajibkan verifikasi SHA-256, tetapi hash paket client tidak tersedia.");
            }

            Directory.CreateDirectory(installDir);
            string part = Path.Combine(installDir, "client.zip.part");
            await DownloadAsync(archiveUrl, part, true, 0, 100, "Mengunduh paket client...", progress, token);

            progress(new ProgressInfo { Percent = 100, StatusText = "Memverifikasi SHA-256 paket client...", DetailText = part });
            string actual = await Task.Run(() => Sha256(part));
            if (!string.IsNullOrWhiteSpace(expectedSha256) && !string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new InvalidDataException("SHA-256 paket client tidak cocok (diharapkan " + expectedSha256 + ", didapat " + actual + "). File unduhan dihapus.");
            }

            progress(new ProgressInfo { Percent = 100, StatusText = "Mengekstrak paket client...", DetailText = installDir });
            await Task.Run(() =>
            {
                using (ZipArchive zip = ZipFile.OpenRead(part))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string target = Path.Combine(installDir, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (entry.Name.Length > 0) entry.ExtractToFile(target, true);
                    }
                }
            });
            File.Delete(part);

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            string exe = Path.Combine(installDir, GameExe);
            File.WriteAllText(Path.Combine(desktop, "PB TIK Arena.url"),
                "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nWorkingDirectory=" + installDir + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        /// <summary>
        /// Streams a URL into `part`, reporting bytes and speed. With `resume` and a part already
        /// there it asks for the rest with "Range: bytes=N-" and appends when the server answers 206;
        /// any other answer writes the part anew. Percent runs from `fromPercent` to `toPercent`.
        /// </summary>
        private async Task DownloadAsync(string url, string part, bool resume, int fromPercent, int toPercent, string status, Action<ProgressInfo> progress, CancellationToken token)
        {
            long have = resume && File.Exists(part) ? new FileInfo(part).Length : 0;
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, ResolveUrl(url)))
            {
                if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                using (HttpResponseMessage resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    resp.EnsureSuccessStatusCode();
                    if (resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                    long total = have + (resp.Content.Headers.ContentLength ?? 0);
                    long done = have;
                    Stopwatch clock = Stopwatch.StartNew();
                    using (Stream input = await resp.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create))
                    {
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, token);
                            done += read;
                            double speed = (done - have) / MegaByte / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                            progress(new ProgressInfo
                            {
                                Percent = total > 0 ? fromPercent + (int)((toPercent - fromPercent) * done / total) : fromPercent,
                                StatusText = status,
                                DetailText = string.Format("{0:0.0} / {1:0.0} MB | {2:0.00} MB/s", done / MegaByte, total / MegaByte, speed),
                                SpeedMBps = speed
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hashes off the UI thread and compares without regard to the hex digits' case.
        /// </summary>
        private static async Task<bool> HasSha256Async(string file, string expected)
        {
            return string.Equals(await Task.Run(() => Sha256(file)), expected, StringComparison.OrdinalIgnoreCase);
        }

        private static string Sha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(file))
            {
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// An absolute URL stays as it is; a relative one, such as "/files/client.zip", is taken
        /// from `BaseUrl`.
        /// </summary>
        private Uri ResolveUrl(string url)
        {
            return new Uri(new Uri(BaseUrl + "/"), url);
        }

        /// <summary>
        /// Starts a program without waiting for it; a failure becomes false and `prefix` followed by
        /// the system's reason.
        /// </summary>
        private static bool TryStart(ProcessStartInfo psi, string prefix, out string error)
        {
            try
            {
                using (Process.Start(psi))
                {
                }
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = prefix + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// `launcher.ini` is read as plain "Key=Value" lines; section headers and ";" comments never
        /// match a key. Null when the file or the key is missing.
        /// </summary>
        private string ReadSetting(string key)
        {
            if (!File.Exists(_iniPath)) return null;
            string[] lines = File.ReadAllLines(_iniPath);
            int i = IndexOfKey(lines, key);
            return i < 0 ? null : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Replaces the key's line in place, or appends it, keeping every other line as it was.
        /// </summary>
        private void WriteSetting(string key, string value)
        {
            List<string> lines = new List<string>(File.Exists(_iniPath) ? File.ReadAllLines(_iniPath) : new string[0]);
            int i = IndexOfKey(lines.ToArray(), key);
            if (i < 0) lines.Add(key + "=" + value);
            else lines[i] = key + "=" + value;
            File.WriteAllLines(_iniPath, lines.ToArray());
        }

        private static int IndexOfKey(string[] lines, string key)
        {
            return Array.FindIndex(lines, l => l.IndexOf('=') > 0 && l.Substring(0, l.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
