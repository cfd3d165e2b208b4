/*
 * Stand-in for the PB TIK Arena web API, a game server that can't be had here. It answers the
 * launcher's calls on http://127.0.0.1:<port>/ and nothing else:
 *   GET  /api/status          the data file's flags, player count and patch version, plus the
 *                             client archive's URL, SHA-256 and size (data file keys win)
 *   POST /api/login           {"Username","Password"} checked against the data file's accounts
 *   GET  /api/patch/manifest  {"Version","Files":[{"RelativePath","Sha256","Size","DownloadUrl"}]}
 *   GET  /patch/<path>        one file of the patch folder
 *   GET  /files/client.zip    the client folder zipped at start; "Range: bytes=N-" gets 206
 * The data file is read on every request, so a tester's edit shows at the launcher's next poll.
 * Usage: ArenaServer.exe <port> <data file> <patch folder> <client folder>
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ArenaServer
{
    public sealed class StubServer : IDisposable
    {
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _origin, _dataFile, _archive, _archiveSha256;
        private readonly Dictionary<string, string> _patchFiles = new Dictionary<string, string>();
        private readonly List<Dictionary<string, object>> _manifest = new List<Dictionary<string, object>>();

        public StubServer(int port, string dataFile, string patchDir, string clientDir)
        {
            _origin = "http://127.0.0.1:" + port;
            _dataFile = dataFile;
            _archive = Path.Combine(Path.GetTempPath(), "arena-client-" + port + ".zip");
            File.Delete(_archive);
            ZipFile.CreateFromDirectory(clientDir, _archive);
            _archiveSha256 = Sha256(_archive);
            string root = Path.GetFullPath(patchDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string rel = file.Substring(root.Length).Replace('\\', '/');
                _patchFiles[rel] = file;
                _manifest.Add(new Dictionary<string, object>
                {
                    { "RelativePath", rel }, { "Sha256", Sha256(file) }, { "Size", new FileInfo(file).Length },
                    { "DownloadUrl", "/patch/" + Uri.EscapeUriString(rel) }
                });
            }
            _listener.Prefixes.Add(_origin + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath;
            Console.WriteLine("{0} {1} {2}", req.HttpMethod, path, req.Headers["Range"]);
            try
            {
                Dictionary<string, object> data = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(_dataFile));
                string rel = path.StartsWith("/patch/") ? Uri.UnescapeDataString(path.Substring(7)) : null;
                if (path == "/api/status") Reply(ctx, 200, Status(data));
                else if (path == "/api/login" && req.HttpMethod == "POST") Login(ctx, data);
                else if (path == "/api/patch/manifest") Reply(ctx, 200, new Dictionary<string, object> { { "Version", data["PatchVersion"] }, { "Files", _manifest } });
                else if (rel != null && _patchFiles.ContainsKey(rel)) SendFile(ctx, _patchFiles[rel]);
                else if (path == "/files/client.zip") SendFile(ctx, _archive);
                else Reply(ctx, 404, new Dictionary<string, object> { { "Message", "Tidak ditemukan." } });
            }
            catch (Exception ex)
            {
                // A launcher that cancels a download hangs up after the headers went out.
                Console.WriteLine(ex.Message);
                try { ctx.Response.StatusCode = 500; } catch (InvalidOperationException) { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch (Exception) { }
            }
        }

        private Dictionary<string, object> Status(Dictionary<string, object> data)
        {
            Dictionary<string, object> status = new Dictionary<string, object>
            {
                { "ClientArchiveUrl", _origin + "/files/client.zip" },
                { "ClientArchiveSha256", _archiveSha256 },
                { "ClientArchiveSize", new FileInfo(_archive).Length }
            };
            foreach (KeyValuePair<string, object> kv in data.Where(kv => kv.Key != "Accounts"))
            {
                status[kv.Key] = kv.Value;
            }
            return status;
        }

        private void Login(HttpListenerContext ctx, Dictionary<string, object> data)
        {
            Dictionary<string, object> body;
            using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                body = _json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            Dictionary<string, object> account = ((ArrayList)data["Accounts"]).Cast<Dictionary<string, object>>()
                .FirstOrDefault(a => Equals(a["Username"], body["Username"]) && Equals(a["Password"], body["Password"]));
            if (account == null)
            {
                Reply(ctx, 401, new Dictionary<string, object> { { "Success", false }, { "Message", "Username atau password salah." } });
                return;
            }
            Reply(ctx, 200, new Dictionary<string, object>
            {
                { "Success", true }, { "PlayerName", account["PlayerName"] }, { "RankName", account["RankName"] },
                { "Cash", account["Cash"] }, { "Gp", account["Gp"] },
                { "Message", "Login berhasil. Selamat datang, " + account["PlayerName"] + "!" }
            });
        }

        private void Reply(HttpListenerContext ctx, int code, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(body));
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sends a file whole, or from byte N on with 206 for "Range: bytes=N-", so a download can
        /// resume.
        /// </summary>
        private static void SendFile(HttpListenerContext ctx, string file)
        {
            using (FileStream fs = File.OpenRead(file))
            {
                string range = ctx.Request.Headers["Range"];
                long start = 0;
                if (range != null && range.StartsWith("bytes="))
                {
                    start = long.Parse(range.Substring(6).Split('-')[0]);
                    ctx.Response.StatusCode = 206;
                    ctx.Response.AddHeader("Content-Range", "bytes " + start + "-" + (fs.Length - 1) + "/" + fs.Length);
                }
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = fs.Length - start;
                fs.Seek(start, SeekOrigin.Begin);
                fs.CopyTo(ctx.Response.OutputStream);
            }
        }

        private static string Sha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(file))
            {
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (new StubServer(int.Parse(args[0]), args[1], args[2], args[3]))
            {
                Console.WriteLine("Arena stand-in listening on http://127.0.0.1:{0}/ (Ctrl+C stops it)", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
