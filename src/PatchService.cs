/*
 * Every network, disk and process call of the launcher. Settings live in `launcher.ini` beside the
 * launcher: `ServerUrl` names the arena server, and `InstallPath` and `LastUsername` are written
 * back by the launcher itself. The instance members talk to the server over one `HttpClient`; the
 * static helpers only touch the install folder and start other programs.
 *
 * The server's API, whose JSON fields carry the names of the records in Models.cs:
 *   GET  /api/status          a ServerStatusInfo
 *   POST /api/login           {"Username","Password"}, answered by a LoginResult
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PBTikArenaLauncher
{
    public sealed class PatchService : IDisposable
    {
        private const string GameExe = "PointBlank.exe";
        /// <summary>
        /// The two runtime DLLs of the Visual C++ 2013 x86 redistributable that the game loads.
        /// </summary>
        private static readonly string[] VcRedist2013Dlls = { "msvcr120.dll", "msvcp120.dll" };
        private const string VcRedistDownloadUrl = "https://aka.ms/highdpimfc2013x86enu";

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

        public Task<PatchSummary> CheckAndApplyPatchesAsync(string installDir, Action<ProgressInfo> progress, CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public Task InstallFullClientAsync(string installDir, string archiveUrl, string expectedSha256, bool requireSha256, Action<ProgressInfo> progress, CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            _http.Dispose();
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
