// Stand-in for the Dalviren update server, which is outside this project: it publishes a client
// folder and a launcher build as a signed release, and serves it over HTTP on 127.0.0.1 the way
// UpdateEngine reads it (latest.json, content-addressed objects, ranged requests). It signs with
// stubs/release-key.xml, the private half of src/public-key.xml, and is compiled into the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Dalviren
{
    public sealed class ReleaseServer : IDisposable
    {
        public readonly string Folder;
        public readonly string BaseUrl;
        /// <summary>Largest chunk size; a caller may set a smaller one so small files span several chunks.</summary>
        public long ChunkSize = 4L * 1024 * 1024;
        /// <summary>Each request that was served: its path under /client/ and its Range header.</summary>
        public readonly List<string> Requests = new List<string>();

        readonly HttpListener listener = new HttpListener();

        public ReleaseServer(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/client/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>Publishes every file under the client folder and the launcher build, and returns the signed envelope.</summary>
        public string Publish(string client, string launcher, string launcherVersion, long sequence, string version, params string[] notes)
        {
            var files = Directory.GetFiles(client, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => Store(p, p.Substring(client.Length + 1).Replace(Path.DirectorySeparatorChar, '/'))).ToList();
            var entry = Store(launcher, "MelleBex.exe");
            entry.version = launcherVersion;
            return Sign(new Release
            {
                schema = 1, sequence = sequence, version = version, publishedUtc = DateTime.UtcNow.ToString("O"),
                totalBytes = files.Sum(f => f.size), files = files, launcher = entry, notes = notes.ToList()
            });
        }

        /// <summary>Signs a release with RSA PKCS#1 v1.5 over SHA-256 and writes it as latest.json.</summary>
        public string Sign(Release release)
        {
            var payload = Encoding.UTF8.GetBytes(UpdateEngine.Json.Serialize(release));
            byte[] signature;
            using (var key = typeof(ReleaseServer).Assembly.GetManifestResourceStream("release-key.xml"))
            using (var reader = new StreamReader(key))
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(reader.ReadToEnd());
                signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            }
            var text = UpdateEngine.Json.Serialize(new Envelope
            {
                keyId = "dalviren-release-v1", payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature)
            });
            File.WriteAllText(Path.Combine(Folder, "latest.json"), text);
            return text;
        }

        ReleaseFile Store(string path, string relative)
        {
            var bytes = File.ReadAllBytes(path);
            var file = new ReleaseFile
            {
                path = relative, size = bytes.Length, sha256 = UpdateEngine.Hash(bytes), chunks = new List<Chunk>(),
                seed = relative == "WTF/Config.wtf" || relative.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)
            };
            for (long offset = 0; offset < bytes.Length; offset += ChunkSize)
            {
                var part = new byte[Math.Min(ChunkSize, bytes.Length - offset)];
                Array.Copy(bytes, offset, part, 0, part.Length);
                var chunk = new Chunk { hash = UpdateEngine.Hash(part), size = part.Length };
                var target = Path.Combine(Folder, "objects", chunk.hash.Substring(0, 2), chunk.hash);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, part);
                file.chunks.Add(chunk);
            }
            return file;
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                using (var response = context.Response)
                {
                    var name = context.Request.Url.AbsolutePath.Substring("/client/".Length);
                    var range = context.Request.Headers["Range"];
                    lock (Requests) Requests.Add(name + (range == null ? "" : " " + range));
                    var path = name == "latest.json" || Regex.IsMatch(name, "^objects/[0-9a-f]{2}/[0-9a-f]{64}$")
                        ? Path.Combine(Folder, name.Replace('/', Path.DirectorySeparatorChar)) : null;
                    if (path == null || !File.Exists(path))
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    var bytes = File.ReadAllBytes(path);
                    long from = 0, to = bytes.Length - 1;
                    var match = range == null ? null : Regex.Match(range, @"^bytes=(\d+)-(\d*)$");
                    if (match != null && match.Success)
                    {
                        from = long.Parse(match.Groups[1].Value);
                        if (match.Groups[2].Value != "") to = Math.Min(to, long.Parse(match.Groups[2].Value));
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + bytes.Length);
                    }
                    response.ContentLength64 = to - from + 1;
                    try { await response.OutputStream.WriteAsync(bytes, (int)from, (int)(to - from + 1)); }
                    catch (Exception) { }
                }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
