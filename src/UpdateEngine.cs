/*
 * Keeps a local game client folder in step with a signed release manifest. CheckAsync fetches the
 * envelope and Verify checks its RSA signature and every file entry. UpdateAsync builds changed
 * files chunk by chunk in a staging folder, reusing local bytes or resumable downloads, then swaps
 * them in under a journal. Recover replays that journal after a failure, either dropping backups
 * of a committed update or restoring them. CheckAsync must run first, since the update and
 * launcher methods read Current and SignedEnvelope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Dalviren
{
    public sealed class UpdateEngine : IDisposable
    {
        /// <summary>
        /// Default base address; every request URL is built by appending a relative path to the
        /// base passed to the constructor.
        /// </summary>
        public const string Origin = "https://api.launcher.example/client/";
        /// <summary>
        /// Version of the running assembly, compared in LauncherUpdateNeeded with the launcher
        /// version named in the release.
        /// </summary>
        public static readonly string LauncherVersion=Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Caps JSON text at 25 MiB and nesting at depth 40, the same size limit that CheckAsync
        /// and Verify apply to the envelope text.
        /// </summary>
        public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=25*1024*1024,RecursionLimit=40};

        public readonly string Root;
        public readonly string Work;
        /// <summary>
        /// Set only by CheckAsync, after verification. SignedEnvelope keeps the exact verified text
        /// so it can be stored and verified again later.
        /// </summary>
        public Release Current;
        public string SignedEnvelope;
        /// <summary>
        /// Called from Report, possibly on thread-pool threads, because the awaits use
        /// ConfigureAwait(false).
        /// </summary>
        public Action<UpdateProgress> Progress;

        readonly HttpClient http;
        /// <summary>
        /// received counts downloaded bytes and required counts bytes planned. Both are reset by
        /// UpdateAsync and DownloadLauncher and passed to Progress.
        /// </summary>
        long received,required;
        DateTime started,lastProgress;
        readonly string origin;

        public UpdateEngine(string root):this(root,Origin) {}
        internal UpdateEngine(string root,string baseUrl)
        {
            // The trailing separator is trimmed so prefix checks can append exactly one. A drive
            // root such as C:\ becomes "C:", length 2, and is rejected, as are UNC paths starting
            // with two backslashes.
            Root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            if(Root.Length<4||Root.StartsWith(@"\\")) throw new IOException("Elige una carpeta local para el juego.");
            Work=Path.Combine(Root,".dalviren");
            origin=baseUrl;
            // This sets TLS 1.2 process-wide on ServicePointManager, not just for this client.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            // With redirects off, a 3xx reply fails in EnsureSuccessStatusCode, so content comes
            // only from the configured base.
            http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None}){Timeout=TimeSpan.FromSeconds(45)};
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MelleBex/1.0");
            // Refuses a root that is, or sits under, a symbolic link or junction.
            CheckParents(Root);
        }

        /// <summary>
        /// Reads an embedded resource fully into memory. Verify uses it to load the public key.
        /// </summary>
        public static byte[] Resource(string name)
        {
            using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){
                if(stream==null) throw new InvalidDataException("Falta un recurso del launcher.");
                using(var memory=new MemoryStream()){stream.CopyTo(memory);return memory.ToArray();}
            }
        }
        public static string Hash(byte[] bytes) { using(var sha=SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }
        /// <summary>
        /// Produces 64 lowercase hex characters with no dashes for SHA-256, which is the form
        /// IsDigest accepts.
        /// </summary>
        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }
        public static string HashFile(string path) { using(var sha=SHA256.Create())using(var file=File.OpenRead(path)) return Hex(sha.ComputeHash(file)); }
        /// <summary>
        /// Cancellable overload: it hashes in 1 MiB blocks and checks the token between blocks.
        /// </summary>
        static string HashFile(string path,CancellationToken token)
        {
            using(var sha=SHA256.Create())using(var file=File.OpenRead(path)){
                var buffer=new byte[1024*1024];int n;
                while((n=file.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();sha.TransformBlock(buffer,0,n,buffer,0);}
                sha.TransformFinalBlock(new byte[0],0,0);return Hex(sha.Hash);
            }
        }

        public static Release Verify(string text)
        {
            if(text==null||text.Length>25*1024*1024) throw new InvalidDataException("Publicación demasiado grande.");
            // Any parse error is reported as InvalidDataException, the type callers and Download
            // treat as bad data.
            Envelope envelope;try{envelope=Json.Deserialize<Envelope>(text);}catch{throw new InvalidDataException("La publicación no tiene un formato válido.");}
            if(envelope==null||envelope.keyId!="dalviren-release-v1"||envelope.payload==null||envelope.signature==null) throw new InvalidDataException("La publicación no está firmada por Dalviren.");
            // The signature covers the raw decoded payload bytes, and only those bytes are parsed
            // into the Release, so unsigned envelope fields never reach it.
            var payload=Convert.FromBase64String(envelope.payload);var signature=Convert.FromBase64String(envelope.signature);
            // PersistKeyInCsp=false keeps the imported public key out of a stored key container.
            using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(Encoding.UTF8.GetString(Resource("public-key.xml")));
                if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new InvalidDataException("La firma de la actualización no es válida. No se instalará.");}
            var release=Json.Deserialize<Release>(Encoding.UTF8.GetString(payload));
            // A valid release has schema 1, a positive sequence and between 3 and 30000 files.
            if(release==null||release.schema!=1||release.sequence<=0||release.files==null||release.files.Count>30000||release.files.Count<3) throw new InvalidDataException("Publicación incompatible.");
            var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
            // Paths must be unique ignoring case, and the launcher executable may appear only as
            // release.launcher. checked() turns a size sum overflow into OverflowException.
            foreach(var f in release.files){ValidateFile(f);if(!names.Add(f.path)||f.path.Equals("MelleBex.exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("La publicación contiene rutas repetidas.");total=checked(total+f.size);}
            // Three named files must be present, and the per-file sizes must add up to totalBytes
            // exactly.
            if(!names.Contains("Wow.exe")||!names.Contains("DalvirenCore.bin")||!names.Contains("DalvirenProtection.dll")||total!=release.totalBytes) throw new InvalidDataException("La publicación del cliente está incompleta.");
            ValidateFile(release.launcher);
            if(release.launcher.path!="MelleBex.exe"||release.launcher.size>64L*1024*1024||release.notes==null||release.notes.Count>30)throw new InvalidDataException("Metadatos del launcher no válidos.");
            Version version;if(!Version.TryParse(release.launcher.version,out version))throw new InvalidDataException("Versión del launcher no válida.");
            return release;
        }
        /// <summary>
        /// A file is at most 32 GiB, with at most 10000 chunks of 1 byte to 4 MiB whose sizes add
        /// up to the file size. For example, a 10 MiB file needs at least three chunks (4+4+2).
        /// </summary>
        static void ValidateFile(ReleaseFile f)
        {
            if(f==null||f.size<0||f.size>32L*1024*1024*1024||!IsDigest(f.sha256)||f.chunks==null||f.chunks.Count>10000) throw new InvalidDataException("Archivo de actualización no válido.");
            ValidateRelative(f.path);long total=0;
            foreach(var chunk in f.chunks){if(chunk==null||!IsDigest(chunk.hash)||chunk.size<1||chunk.size>4L*1024*1024)throw new InvalidDataException("Bloque no válido.");total=checked(total+chunk.size);}
            if(total!=f.size)throw new InvalidDataException("Tamaño de archivo no válido.");
            // Seed files are kept as found once present (see UpdateAsync). Only WTF/Config.wtf or
            // a .cfg file may carry the flag.
            if(f.seed&&!(f.path=="WTF/Config.wtf")&&!f.path.EndsWith(".cfg",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Archivo de preferencias no válido.");
        }
        /// <summary>
        /// \A and \z anchor the whole string, so a trailing newline fails, unlike with $.
        /// </summary>
        public static bool IsDigest(string s){return s!=null&&Regex.IsMatch(s,"\\A[0-9a-f]{64}\\z");}
        public static void ValidateRelative(string path)
        {
            // Relative paths use forward slashes only, are at most 220 characters long, and cannot
            // hold backslashes, colons or a rooted form.
            if(string.IsNullOrWhiteSpace(path)||path.Length>220||path.Contains('\\')||path.Contains(':')||path.StartsWith("/")||Path.IsPathRooted(path))throw new InvalidDataException("Ruta de actualización no válida.");
            // Empty segments reject doubled or trailing slashes. Device names are refused with or
            // without an extension, so both "nul" and "NUL.txt" fail.
            foreach(var part in path.Split('/')) if(part==""||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)",RegexOptions.IgnoreCase)) throw new InvalidDataException("Ruta de actualización no válida.");
            var first=path.Split('/')[0];
            // Top-level files pass. Nested paths must start with Data, Interface or Licencias
            // (compared case-sensitively) or be exactly WTF/Config.wtf. The work folder is refused
            // in any case.
            if(first.Equals(".dalviren",StringComparison.OrdinalIgnoreCase)||(path.Contains('/')&&first!="Data"&&first!="Interface"&&first!="Licencias"&&path!="WTF/Config.wtf"))throw new InvalidDataException("La actualización intenta salir de las carpetas del cliente.");
        }
        /// <summary>
        /// Turns a release path into a full path under Root, checking it again after resolution.
        /// </summary>
        public string Target(string path)
        {
            ValidateRelative(path);var full=Path.GetFullPath(Path.Combine(Root,path.Replace('/',Path.DirectorySeparatorChar)));
            // Appending the separator stops a sibling such as "C:\GameX" from matching root
            // "C:\Game".
            if(!full.StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ruta fuera del cliente.");
            CheckParents(full);return full;
        }
        /// <summary>
        /// Walks the path and each ancestor up to the drive root, where GetDirectoryName returns
        /// null, and throws on any existing item that is a reparse point. Missing items are
        /// skipped, so it works before folders are created.
        /// </summary>
        public static void CheckParents(string path){for(var item=path;!string.IsNullOrEmpty(item);item=Path.GetDirectoryName(item)){if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new IOException("No se actualizan carpetas con enlaces. Elige una carpeta local normal.");}}
        /// <summary>
        /// Writes to path+".new", flushes to disk and then replaces or moves it in one step, so
        /// readers see either the old or the new content. A leftover .new file is overwritten.
        /// </summary>
        public static void Atomic(string path,string text){CheckParents(path);Directory.CreateDirectory(Path.GetDirectoryName(path));var temp=path+".new";CheckParents(temp);
            using(var file=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){var b=Encoding.UTF8.GetBytes(text);file.Write(b,0,b.Length);file.Flush(true);}
            if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
        }
        public static bool GameRunning(string root)
        {
            // A game process counts only if its main module lies under root. If its module path
            // cannot be read, it is treated as running.
            foreach(var name in new[]{"Wow","DalvirenCore"})foreach(var process in Process.GetProcessesByName(name))using(process){try{var module=process.MainModule.FileName;if(module.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))return true;}catch{return true;}}
            return false;
        }
        public LocalState State()
        {
            // A missing or unreadable state file yields a fresh LocalState instead of an error.
            var path=Path.Combine(Work,"state.json");CheckParents(path);if(!File.Exists(path))return new LocalState();
            try{return Json.Deserialize<LocalState>(File.ReadAllText(path))??new LocalState();}catch{return new LocalState();}
        }
        async Task<string> Text(string url,int limit,CancellationToken token)
        {
            using(var response=await http.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false)){
                // The declared Content-Length is checked first and the running total on each read,
                // so a missing or wrong header cannot get past the limit.
                response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("Respuesta demasiado grande.");
                using(var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var memory=new MemoryStream()){
                    var buffer=new byte[64*1024];int n;
                    while((n=await stream.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))>0){if(memory.Length+n>limit)throw new InvalidDataException("Respuesta demasiado grande.");memory.Write(buffer,0,n);}
                    return Encoding.UTF8.GetString(memory.ToArray());
                }
            }
        }
        public async Task<Release> CheckAsync(CancellationToken token)
        {
            // The tick count in the query string makes each request URL unique, so no cached copy
            // is served.
            var text=await Text(origin+"latest.json?t="+DateTime.UtcNow.Ticks,25*1024*1024,token).ConfigureAwait(false);
            // An equal sequence is allowed so the same release can be reinstalled or repaired.
            // Only a lower sequence than the stored state is refused.
            var release=Verify(text);if(release.sequence<State().sequence)throw new InvalidDataException("El servidor ofrece una versión anterior a la instalada.");
            Current=release;SignedEnvelope=text;return release;
        }
        void Report(string title,string detail,double fraction,bool force=false)
        {
            // Calls are throttled to one per 150 ms unless force is set. The first call passes
            // because lastProgress starts at DateTime's default value.
            if(!force&&(DateTime.UtcNow-lastProgress).TotalMilliseconds<150)return;lastProgress=DateTime.UtcNow;
            if(Progress!=null)Progress(new UpdateProgress{title=title,detail=detail,fraction=Math.Max(0,Math.Min(1,fraction)),done=received,total=required});
        }
        /// <summary>
        /// Part files are named after the chunk hash, so identical chunks in different files share
        /// one part.
        /// </summary>
        string Part(Chunk c){var p=Path.Combine(Work,"downloads",c.hash+".part");CheckParents(p);return p;}
        /// <summary>
        /// Fetches one chunk, resuming from a partial file, with up to 8 attempts. It returns only
        /// bytes whose size and SHA-256 match the chunk.
        /// </summary>
        async Task<byte[]> Download(Chunk chunk,CancellationToken token)
        {
            var part=Part(chunk);Directory.CreateDirectory(Path.GetDirectoryName(part));int attempt=0;
            while(attempt<8){
                token.ThrowIfCancellationRequested();long offset=File.Exists(part)?new FileInfo(part).Length:0;
                // A part longer than the chunk cannot be resumed and is discarded. A part of
                // exactly the chunk size is returned if its hash matches and discarded otherwise.
                if(offset>chunk.size){File.Delete(part);offset=0;}
                if(offset==chunk.size){var existing=File.ReadAllBytes(part);if(Hash(existing)==chunk.hash)return existing;File.Delete(part);offset=0;}
                try{
                    // Objects are stored under a folder named after the first two hex characters
                    // of the hash.
                    using(var request=new HttpRequestMessage(HttpMethod.Get,origin+"objects/"+chunk.hash.Substring(0,2)+"/"+chunk.hash))using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(token)){
                        // Each attempt gets its own 45-second limit linked to the caller's token,
                        // covering the headers and the whole body. The Range header asks for
                        // offset through the last byte.
                        timeout.CancelAfter(TimeSpan.FromSeconds(45));if(offset>0)request.Headers.Range=new RangeHeaderValue(offset,chunk.size-1);
                        using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false)){
                            response.EnsureSuccessStatusCode();
                            // A 200 reply to a range request carries the whole chunk, so the part
                            // restarts from zero. Any other reply must be 206 starting at offset,
                            // with total length equal to the chunk size.
                            if(offset>0&&response.StatusCode==HttpStatusCode.OK){File.Delete(part);offset=0;}
                            else if(offset>0&&(response.StatusCode!=HttpStatusCode.PartialContent||response.Content.Headers.ContentRange==null||response.Content.Headers.ContentRange.From!=offset||response.Content.Headers.ContentRange.Length!=chunk.size))throw new InvalidDataException("El servidor devolvió un rango incorrecto.");
                            using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var output=new FileStream(part,FileMode.OpenOrCreate,FileAccess.Write,FileShare.None)){
                                output.Position=offset;var buffer=new byte[64*1024];int n;
                                while((n=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token).ConfigureAwait(false))>0){
                                    // Stops a body that would grow the part past the chunk size.
                                    if(output.Position+n>chunk.size)throw new InvalidDataException("El bloque descargado supera su tamaño.");
                                    // Speed is received bytes divided by elapsed seconds, with a
                                    // divisor of at least 1. For example, 30 MiB after 0.5 s shows
                                    // 30 MiB/s.
                                    await output.WriteAsync(buffer,0,n,token).ConfigureAwait(false);received+=n;Report("Descargando actualización",FormatBytes(received)+" recibidos · "+FormatBytes((long)(received/Math.Max(1,(DateTime.UtcNow-started).TotalSeconds)))+"/s",required==0?0:(double)received/required);
                                }
                                output.Flush(true);
                            }
                        }
                    }
                    // A short part is kept for the next attempt to resume. A full-length part with
                    // the wrong hash is deleted.
                    var bytes=File.ReadAllBytes(part);if(bytes.Length==chunk.size&&Hash(bytes)==chunk.hash)return bytes;if(bytes.Length>=chunk.size)File.Delete(part);
                }
                catch(OperationCanceledException){token.ThrowIfCancellationRequested();if(attempt==7)throw new IOException("La conexión tarda demasiado. Puedes reanudar la descarga.");}
                catch(InvalidDataException){if(File.Exists(part))File.Delete(part);if(attempt==7)throw;}
                catch(Exception e) when(e is HttpRequestException||e is IOException){if(attempt==7)throw new IOException("La descarga se ha interrumpido. Puedes reanudarla.",e);}
                // Waits grow by one second per attempt and stop growing at 5 s: 1, 2, 3, 4, 5, 5,
                // 5 seconds.
                await Task.Delay(Math.Min(1000*(attempt+1),5000),token).ConfigureAwait(false);attempt++;
            }
            // Reached when the last attempt ends with a short part and no exception.
            throw new IOException("No se pudo verificar la descarga. Vuelve a intentarlo.");
        }
        /// <summary>
        /// Assembles a file in stage chunk by chunk. Each chunk comes from the stage itself, then
        /// from the installed file at the same offset, and only then from Download.
        /// </summary>
        async Task BuildFile(ReleaseFile file,string stage,CancellationToken token)
        {
            CheckParents(stage);Directory.CreateDirectory(Path.GetDirectoryName(stage));
            // A complete stage with the right hash from an earlier run is reused as it is.
            if(File.Exists(stage)&&new FileInfo(stage).Length==file.size&&HashFile(stage,token)==file.sha256)return;
            var target=Target(file.path);long position=0;
            using(var old=File.Exists(target)?new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read):null)
            using(var output=new FileStream(stage,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                foreach(var chunk in file.chunks){
                    token.ThrowIfCancellationRequested();byte[] bytes=null;
                    // Bytes already written at this offset in an earlier interrupted run are kept
                    // if their hash matches.
                    if(output.Length>=position+chunk.size){output.Position=position;var tmp=new byte[(int)chunk.size];int r=0,n;while(r<tmp.Length&&(n=output.Read(tmp,r,tmp.Length-r))>0)r+=n;if(r==tmp.Length&&Hash(tmp)==chunk.hash){position+=chunk.size;continue;}}
                    // Reuse from the installed file works only at the same offset, so unchanged
                    // regions are not downloaded again.
                    if(old!=null&&old.Length>=position+chunk.size){old.Position=position;var tmp=new byte[(int)chunk.size];int r=0,n;while(r<tmp.Length&&(n=old.Read(tmp,r,tmp.Length-r))>0)r+=n;if(r==tmp.Length&&Hash(tmp)==chunk.hash)bytes=tmp;}
                    if(bytes==null)bytes=await Download(chunk,token).ConfigureAwait(false);
                    output.Position=position;await output.WriteAsync(bytes,0,bytes.Length,token).ConfigureAwait(false);position+=bytes.Length;
                    // The chunk's part file is removed once its bytes are in the stage.
                    var part=Part(chunk);if(File.Exists(part))File.Delete(part);bytes=null;
                }
                // Trims any tail left by a longer earlier stage.
                output.SetLength(file.size);output.Flush(true);
            }
            if(new FileInfo(stage).Length!=file.size||HashFile(stage)!=file.sha256)throw new InvalidDataException("El archivo no superó la verificación: "+file.path);
        }
        /// <summary>
        /// Maps each relative path string to one fixed backup file, named by the SHA-256 of its
        /// UTF-8 bytes.
        /// </summary>
        string Backup(string relative){return Path.Combine(Work,"rollback",Hash(Encoding.UTF8.GetBytes(relative))+".bak");}
        /// <summary>
        /// Finishes or undoes an interrupted transaction described in transaction.json. It does
        /// nothing when no journal exists.
        /// </summary>
        public void Recover()
        {
            var path=Path.Combine(Work,"transaction.json");CheckParents(path);if(!File.Exists(path))return;
            if(GameRunning(Root))throw new IOException("Cierra WoW para recuperar la actualización pendiente.");
            // The envelopes are verified again, so the journal can only name paths from signed
            // releases.
            var journal=Json.Deserialize<Journal>(File.ReadAllText(path));var release=Verify(journal.envelope);
            var current=release.files.ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase);
            var owned=new HashSet<string>(release.files.Select(f=>f.path),StringComparer.OrdinalIgnoreCase);
            // Owned paths also include non-seed files of the previous release, because removals
            // come from it.
            if(!string.IsNullOrEmpty(journal.previous))foreach(var f in Verify(journal.previous).files.Where(f=>!f.seed))owned.Add(f.path);
            if(journal.committed){
                var installed=Path.Combine(Work,"installed-release.json");CheckParents(installed);
                // A committed journal is trusted only if installed-release.json already holds its
                // envelope. Then the backups are deleted and the journal removed.
                if(!File.Exists(installed)||File.ReadAllText(installed)!=journal.envelope)throw new IOException("La confirmación de la actualización está incompleta.");
                foreach(var entry in journal.entries){if(!owned.Contains(entry.path))throw new InvalidDataException("Registro de limpieza no válido.");var backup=Backup(entry.path);CheckParents(backup);if(File.Exists(backup))File.Delete(backup);}
                File.Delete(path);return;
            }
            // Undoes the entries in reverse order of the swaps.
            foreach(var entry in journal.entries.AsEnumerable().Reverse()){
                if(!owned.Contains(entry.path))throw new InvalidDataException("Registro de recuperación no válido.");
                var target=Target(entry.path);var backup=Backup(entry.path);CheckParents(backup);
                if(entry.started){
                    // If the target no longer has the new release's hash, the user or another
                    // program changed it, and recovery stops with the backup kept.
                    if(File.Exists(target)&&(File.Exists(backup)||!entry.old)){ReleaseFile expected;if(current.TryGetValue(entry.path,out expected)&&HashFile(target)!=expected.sha256)throw new IOException("Un archivo cambió durante la recuperación: "+entry.path+". Su copia anterior está conservada.");}
                    // Restores the backup over the target. A target that was newly created
                    // (old=false) is deleted instead.
                    if(File.Exists(backup)){if(File.Exists(target))File.Replace(backup,target,null);else File.Move(backup,target);}
                    else if(!entry.old&&File.Exists(target))File.Delete(target);
                }
            }
            var installedPath=Path.Combine(Work,"installed-release.json");CheckParents(installedPath);
            // Puts back the previous installed envelope, or removes it when there was none, and
            // writes a state with only the previous sequence and version.
            if(journal.previous!=null)Atomic(installedPath,journal.previous);else if(File.Exists(installedPath))File.Delete(installedPath);
            Atomic(Path.Combine(Work,"state.json"),Json.Serialize(new LocalState{sequence=journal.previous==null?0:Verify(journal.previous).sequence,version=journal.previous==null?null:Verify(journal.previous).version}));
            // The journal is deleted last, so a crash before this point runs the recovery again.
            File.Delete(path);
        }
        /// <summary>
        /// Returns true when any file was replaced. Removing files alone returns false.
        /// </summary>
        public async Task<bool> UpdateAsync(bool repair,CancellationToken token)
        {
            if(Current==null)throw new InvalidOperationException("Primero comprueba las actualizaciones.");
            if(GameRunning(Root))throw new IOException("Cierra WoW antes de actualizar o reparar el cliente.");
            CheckParents(Work);Directory.CreateDirectory(Work);
            // The lock file is opened with FileShare.None, so a second updater on the same folder
            // fails here.
            using(new FileStream(Path.Combine(Work,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                // Running Recover first finishes any interrupted transaction before planning.
                Recover();var state=State();var plan=new List<ReleaseFile>();long size=0;received=0;required=0;started=DateTime.UtcNow;
                foreach(var f in Current.files){
                    token.ThrowIfCancellationRequested();var local=Target(f.path);bool ok=false;
                    if(f.seed&&File.Exists(local))ok=true;
                    else if(File.Exists(local)){var info=new FileInfo(local);FileStamp stamp;if(!repair&&state.files.TryGetValue(f.path,out stamp)&&stamp.hash==f.sha256&&stamp.size==info.Length&&stamp.ticks==info.LastWriteTimeUtc.Ticks)ok=true;else if(info.Length==f.size){Report("Comprobando archivos",f.path,size/(double)Math.Max(1,Current.totalBytes));ok=HashFile(local,token)==f.sha256;}}
                    if(!ok){plan.Add(f);required+=f.size;}size+=f.size;
                }
                var installedPath=Path.Combine(Work,"installed-release.json");CheckParents(installedPath);string previous=File.Exists(installedPath)?File.ReadAllText(installedPath):null;
                var removals=new List<ReleaseFile>();
                // Files dropped from the previous release are removed only if they still match
                // their signed hash. A file the user changed stops the update.
                if(previous!=null){var names=new HashSet<string>(Current.files.Select(f=>f.path),StringComparer.OrdinalIgnoreCase);foreach(var f in Verify(previous).files.Where(f=>!f.seed&&!names.Contains(f.path))){if(File.Exists(Target(f.path))){if(HashFile(Target(f.path),token)!=f.sha256)throw new IOException("Un archivo antiguo tiene cambios propios: "+f.path+". Muévelo fuera del cliente antes de actualizar.");removals.Add(f);}}}
                // Free space needed is a 64 MiB margin plus each planned file's size minus what
                // its stage already holds. For example, files of 100 and 60 MiB with 40 staged
                // need 64+100+20=184 MiB.
                long needed=64L*1024*1024;
                foreach(var f in plan){var stage=Path.Combine(Work,"staging",f.sha256+".new");CheckParents(stage);needed+=Math.Max(0,f.size-(File.Exists(stage)?new FileInfo(stage).Length:0));}
                var drive=new DriveInfo(Path.GetPathRoot(Root));if(drive.AvailableFreeSpace<needed)throw new IOException("No hay suficiente espacio. Necesitas al menos "+FormatBytes(needed)+" libres.");
                var journal=new Journal{envelope=SignedEnvelope,previous=previous};var journalPath=Path.Combine(Work,"transaction.json");
                try{
                    int done=0;
                    // Every stage is built before any client file is touched, so a failure here
                    // leaves the client as it was.
                    foreach(var f in plan){token.ThrowIfCancellationRequested();var stage=Path.Combine(Work,"staging",f.sha256+".new");Report("Preparando "+(done+1)+" de "+plan.Count,f.path,(double)done/plan.Count,true);await BuildFile(f,stage,token).ConfigureAwait(false);done++;}
                    token.ThrowIfCancellationRequested();
                    // A journal is written only if something will change.
                    if(plan.Count>0||removals.Count>0)Atomic(journalPath,Json.Serialize(journal));
                    // Files with the same content share one staging file, so each but the last of
                    // them swaps in a copy of it.
                    var uses=plan.GroupBy(f=>f.sha256).ToDictionary(g=>g.Key,g=>g.Count());
                    // Checks again before each swap, since the game may be opened during the
                    // build.
                    foreach(var f in plan){var stage=Path.Combine(Work,"staging",f.sha256+".new");if(GameRunning(Root))throw new IOException("WoW se ha abierto durante la actualización. Ciérralo y reanuda.");
                        var target=Target(f.path);var backup=Backup(f.path);Directory.CreateDirectory(Path.GetDirectoryName(target));Directory.CreateDirectory(Path.GetDirectoryName(backup));CheckParents(backup);
                        // A leftover backup means unfinished recovery, and overwriting it would
                        // lose the only copy.
                        if(File.Exists(backup))throw new IOException("Hay una copia pendiente de recuperar.");
                        // The entry is saved durably before the swap, so a crash right after the
                        // swap still finds it.
                        var entry=new JournalEntry{path=f.path,old=File.Exists(target),started=true};journal.entries.Add(entry);Atomic(journalPath,Json.Serialize(journal));
                        if(--uses[f.sha256]>0){File.Copy(stage,stage+".copy",true);stage+=".copy";}
                        // File.Replace moves the old file to the backup and the stage into place
                        // in one operation.
                        if(entry.old)File.Replace(stage,target,backup);else File.Move(stage,target);
                    }
                    token.ThrowIfCancellationRequested();foreach(var f in removals){var target=Target(f.path);var backup=Backup(f.path);CheckParents(backup);Directory.CreateDirectory(Path.GetDirectoryName(backup));if(File.Exists(backup))throw new IOException("Hay una copia pendiente de recuperar.");
                        // A removed file is moved to its backup instead of being deleted, so
                        // Recover can restore it.
                        journal.entries.Add(new JournalEntry{path=f.path,old=true,started=true});Atomic(journalPath,Json.Serialize(journal));File.Move(target,backup);}
                    var newState=new LocalState{sequence=Current.sequence,version=Current.version};
                    // Stamps record each file's actual size and write time after the swap, which
                    // the next run compares.
                    foreach(var f in Current.files){var info=new FileInfo(Target(f.path));if(!f.seed)newState.files[f.path]=new FileStamp{hash=f.sha256,size=info.Length,ticks=info.LastWriteTimeUtc.Ticks};}
                    Atomic(installedPath,SignedEnvelope);Atomic(Path.Combine(Work,"state.json"),Json.Serialize(newState));
                    // installed-release.json and state are written before committed is set,
                    // matching the check in Recover, which then deletes the backups and the
                    // journal.
                    if(File.Exists(journalPath)){journal.committed=true;Atomic(journalPath,Json.Serialize(journal));Recover();}Report("Todo listo para jugar","Cliente "+Current.version+" · Archivos verificados",1,true);
                    return plan.Count>0;
                }catch{Recover();throw;}
            }
        }
        /// <summary>
        /// Builds the new launcher executable into a folder named by its hash. The envelope is
        /// saved beside it, and the path is returned.
        /// </summary>
        public async Task<string> DownloadLauncher(CancellationToken token)
        {
            if(Current==null)throw new InvalidOperationException();
            var path=Path.Combine(Work,"self-update",Current.launcher.sha256,"MelleBex.exe");required=Current.launcher.size;received=0;started=DateTime.UtcNow;
            // BuildFile reads the installed launcher in Root as its old source, so unchanged
            // chunks are not downloaded.
            await BuildFile(Current.launcher,path,token).ConfigureAwait(false);
            Atomic(Path.Combine(Path.GetDirectoryName(path),"release.json"),SignedEnvelope);
            return path;
        }
        /// <summary>
        /// A newer release version always wins and an older one never does. For example, release
        /// 1.2 against running 1.1 returns true without hashing, and 1.0 against 1.1 returns false.
        /// </summary>
        public bool LauncherUpdateNeeded(string executable)
        {
            if(Current==null)throw new InvalidOperationException("Primero comprueba las actualizaciones.");
            var versionCompare=new Version(Current.launcher.version).CompareTo(new Version(LauncherVersion));
            if(versionCompare!=0)return versionCompare>0;
            // With equal versions, a missing file or a size or hash mismatch still calls for an
            // update.
            var info=new FileInfo(executable);return !info.Exists||info.Length!=Current.launcher.size||HashFile(executable)!=Current.launcher.sha256;
        }
        /// <summary>
        /// Divides by 1024 up to GB, showing bytes without decimals and larger units with one
        /// decimal in the current culture. For example, 1536 gives "1.5 KB" and 500 gives "500 B".
        /// </summary>
        public static string FormatBytes(long bytes)
        {string[] units={"B","KB","MB","GB"};double value=bytes;int i=0;while(value>=1024&&i<units.Length-1){value/=1024;i++;}return value.ToString(i==0?"0":"0.0")+" "+units[i];}
        public void Dispose(){http.Dispose();}
    }
}
