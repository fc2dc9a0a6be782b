// Stand-in for the Medusa cloud server (a small HttpListener server), not the real one.
// State lives in memory, one account per registered server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Cloud
{
    public class CloudServer : IDisposable
    {
        class StoredFile { public string Name, Hash; public byte[] Data; public DateTime Date; }

        class Account
        {
            public string ClientToken, ServerToken;
            public readonly Dictionary<string, bool> Devices = new Dictionary<string, bool>(); // id -> waiting
            public readonly Dictionary<string, byte[]> Keys = new Dictionary<string, byte[]>();
            public readonly Dictionary<(string Dir, string Id), List<StoredFile>> Files = new Dictionary<(string, string), List<StoredFile>>();
            public readonly Dictionary<string, string> Barcodes = new Dictionary<string, string>();
        }

        class Reply
        {
            public int Status = 200; public string Type; public byte[] Body = new byte[0];
        }

        readonly string _url;
        HttpListener _listener;
        readonly string _basePath;
        readonly object _sync = new object();
        readonly Dictionary<string, Account> _byToken = new Dictionary<string, Account>();
        readonly Dictionary<string, Account> _byServer = new Dictionary<string, Account>();
        volatile bool _running;

        public CloudServer(string url)
        {
            if (!url.EndsWith("/")) url += "/";
            _url = url;
            _basePath = new Uri(url.Replace("://+", "://localhost").Replace("://*", "://localhost")).AbsolutePath;
        }

        static void Main(string[] args)
        {
            if (args.Length < 1 || !args[0].StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("usage: CloudServer.exe http://127.0.0.1:PORT/");
                Environment.Exit(1);
            }
            var server = new CloudServer(args[0]);
            server.Start();
            Console.WriteLine("Medusa cloud stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            if (_running) return;
            _listener = new HttpListener(); // a new one each start: Stop closes it, the accounts stay
            _listener.Prefixes.Add(_url);
            _listener.Start();
            _running = true;
            _listener.BeginGetContext(OnContext, _listener);
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        public void Dispose() => Stop();

        void OnContext(IAsyncResult ar)
        {
            var listener = (HttpListener)ar.AsyncState;
            HttpListenerContext ctx;
            try
            {
                ctx = listener.EndGetContext(ar);
                listener.BeginGetContext(OnContext, listener);
            }
            catch (Exception) { return; } // closed
            new Thread(() => Handle(ctx)) { IsBackground = true }.Start(); // not the pool: in-process callers may starve it
        }

        void Handle(HttpListenerContext ctx)
        {
            Reply r;
            try { r = Route(ctx.Request); }
            catch (Exception e) { r = Text(500, e.Message); }
            try
            {
                var res = ctx.Response;
                res.StatusCode = r.Status;
                if (r.Type != null) res.ContentType = r.Type;
                res.ContentLength64 = r.Body.Length;
                res.OutputStream.Write(r.Body, 0, r.Body.Length);
                res.Close();
            }
            catch (Exception) { } // client went away
        }

        Reply Route(HttpListenerRequest req)
        {
            byte[] body;
            using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
            var path = req.Url.AbsolutePath;
            if (!path.StartsWith(_basePath, StringComparison.OrdinalIgnoreCase)) return NotFound();
            var s = path.Substring(_basePath.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            var m = req.HttpMethod.ToUpperInvariant();

            if (s.Length == 2 && Is(s[0], "Register") && Is(s[1], "server") && m == "POST")
                return RegisterServer(body);

            var token = req.Headers["Token"];
            if (string.IsNullOrEmpty(token)) return Text(401, "Token required");
            var at = token.IndexOf('@');
            Account acc;
            lock (_sync) _byToken.TryGetValue(at < 0 ? token : token.Substring(0, at), out acc);
            if (acc == null) return Text(401, "Unknown token");
            if (at >= 0 && token.Substring(at + 1) != acc.ServerToken) return Text(401, "Wrong server token");

            lock (acc) return Serve(acc, m, s, body, req.ContentType);
        }

        Reply RegisterServer(byte[] body)
        {
            var id = (string)ParseJson(body)?["DeviceId"];
            if (string.IsNullOrEmpty(id)) return Text(400, "DeviceId required");
            Account acc;
            lock (_sync)
            {
                if (!_byServer.TryGetValue(id, out acc))
                {
                    acc = new Account { ClientToken = Guid.NewGuid().ToString("N"), ServerToken = Guid.NewGuid().ToString("N") };
                    _byServer[id] = acc;
                    _byToken[acc.ClientToken] = acc;
                }
            }
            return Json(new { acc.ClientToken, DeviceId = id, acc.ServerToken });
        }

        Reply Serve(Account a, string m, string[] s, byte[] body, string contentType)
        {
            int n = s.Length;
            if (n == 0) return NotFound();

            if (n == 1 && Is(s[0], "ping") && m == "POST") return new Reply();

            if (n >= 2 && Is(s[0], "Register") && Is(s[1], "clients"))
            {
                if (n == 2 && m == "GET")
                    return Json(a.Devices.Where(d => d.Value).Select(d => new { DeviceId = d.Key }));
                if (n == 2 && m == "POST")
                {
                    var id = (string)ParseJson(body)?["DeviceId"];
                    if (string.IsNullOrEmpty(id)) return Text(400, "DeviceId required");
                    a.Devices[id] = true;
                    return new Reply();
                }
                if (n == 3 && m == "DELETE")
                {
                    a.Devices.Remove(s[2]);
                    a.Keys.Remove(s[2]);
                    a.Files.Remove(("FromDevice", s[2]));
                    a.Files.Remove(("ToDevice", s[2]));
                    return new Reply();
                }
                if (n < 3 || n > 4) return NotFound();
                if (!a.Devices.TryGetValue(s[2], out var waiting)) return Text(404, "Unknown device " + s[2]);
                if (n == 3 && m == "GET") return Json(new { DeviceId = s[2], IsNew = waiting });
                if (n == 4 && Is(s[3], "confirm") && m == "POST") { a.Devices[s[2]] = false; return new Reply(); }
                return NotFound();
            }

            if (n == 2 && Is(s[0], "PublicKey"))
            {
                if (m == "GET") return a.Keys.TryGetValue(s[1], out var key) ? Bytes(key) : Text(404, "No public key for " + s[1]);
                if (m == "DELETE") { a.Keys.Remove(s[1]); return new Reply(); }
                if (m == "POST")
                {
                    var part = FilePart(body, contentType);
                    if (part == null) return Text(400, "multipart/form-data with one file part expected");
                    a.Keys[s[1]] = part;
                    return new Reply();
                }
            }

            if (Is(s[0], "FromDevice") || Is(s[0], "ToDevice"))
            {
                var dir = Is(s[0], "FromDevice") ? "FromDevice" : "ToDevice";
                if (n == 1)
                    return dir == "FromDevice" && m == "GET"
                        ? Json(a.Files.Where(f => f.Key.Dir == dir && f.Value.Count > 0).Select(f => new { DeviceId = f.Key.Id }))
                        : NotFound();
                var key = (dir, s[1]);
                a.Files.TryGetValue(key, out var list);
                if (n == 2)
                    return m == "GET"
                        ? Json((list ?? new List<StoredFile>()).Select(f => new { fileName = f.Name, hash = f.Hash, date = f.Date }))
                        : NotFound();
                var name = string.Join("/", s.Skip(2));
                var file = list?.FirstOrDefault(f => f.Name == name);
                if (m == "GET") return file != null ? Bytes(file.Data) : Text(404, "No file " + name);
                if (m == "DELETE")
                {
                    if (file != null) list.Remove(file);
                    if (list != null && list.Count == 0) a.Files.Remove(key);
                    return new Reply();
                }
                if (m == "POST")
                {
                    var part = FilePart(body, contentType);
                    if (part == null) return Text(400, "multipart/form-data with one file part expected");
                    if (list == null) a.Files[key] = list = new List<StoredFile>();
                    if (file != null) list.Remove(file);
                    string hash;
                    using (var md5 = MD5.Create()) hash = string.Concat(md5.ComputeHash(part).Select(b => b.ToString("x2")));
                    list.Add(new StoredFile { Name = name, Data = part, Hash = hash, Date = DateTime.UtcNow });
                    return new Reply();
                }
            }

            if (n == 2 && Is(s[0], "BarcodeRegisterData"))
            {
                if (m == "GET")
                    return a.Barcodes.TryGetValue(s[1], out var data)
                        ? new Reply { Type = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(data) }
                        : Text(404, "No register data for " + s[1]);
                if (m == "DELETE") { a.Barcodes.Remove(s[1]); return new Reply(); }
                if (m == "PUT")
                {
                    var json = ParseJson(body);
                    if (json == null) return Text(400, "JSON {Data} expected");
                    var data = (string)json["Data"];
                    if (data == null) a.Barcodes.Remove(s[1]); else a.Barcodes[s[1]] = data;
                    return new Reply();
                }
            }

            return NotFound();
        }

        static byte[] FilePart(byte[] body, string contentType)
        {
            var bm = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (!bm.Success || !contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)) return null;
            var delim = Encoding.ASCII.GetBytes("--" + bm.Groups[1].Value.Trim());
            int start = IndexOf(body, delim, 0);
            if (start < 0) return null;
            int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start + delim.Length);
            if (headEnd < 0) return null;
            int dataStart = headEnd + 4;
            int end = IndexOf(body, Encoding.ASCII.GetBytes("\r\n").Concat(delim).ToArray(), dataStart);
            if (end < 0) return null;
            var part = new byte[end - dataStart];
            Array.Copy(body, dataStart, part, 0, part.Length);
            return part;
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        static JObject ParseJson(byte[] body)
        {
            try { return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(body).TrimStart((char)0xFEFF)) as JObject; }
            catch (JsonException) { return null; }
        }

        static bool Is(string segment, string name) => string.Equals(segment, name, StringComparison.OrdinalIgnoreCase);
        static Reply NotFound() => Text(404, "Not found");
        static Reply Text(int status, string text) => new Reply { Status = status, Type = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };
        static Reply Bytes(byte[] data) => new Reply { Type = "application/octet-stream", Body = data };
        static Reply Json(object value) => new Reply { Type = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)) };
    }
}
