/*
 * Downloads, checks and installs a new build of a channel by fetching a signed channel pointer, a
 * hash-checked manifest and content-addressed chunks, then swapping a fully rehashed staging tree
 * into the install folder. Calls run in order: CheckAsync fills the target manifest, PrepareAsync
 * uses it to stage and verify the files, and CommitAsync runs only once Stage is Ready. Chunks are
 * reused from the installed tree or a seed tree where possible, and the rest are downloaded by
 * parallel workers that share one pause gate and one byte-rate throttle. Progress holds the shared
 * state those workers and the caller read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Talrarix.Launcher.Updater.Lzma;

namespace Talrarix.Launcher.Updater;

public sealed class UpdateEngine
{
    /// <summary>
    /// Progress.Stage moves through these values in the order the public methods run; CommitAsync
    /// refuses to start unless the stage is Ready.
    /// </summary>
    public enum Stage { Checking, UpToDate, Planning, Downloading, Assembling, Verifying, Ready, Committing, Done, Failed }

    public sealed class Options
    {
        /// <summary>
        /// Platform selects the shell path in PrepareAsync when it is "mac"; ChannelPlatform, when
        /// set, takes its place in channel and manifest paths.
        /// </summary>
        public string Platform;
        public string ChannelPlatform;
        /// <summary>
        /// When empty, staging goes to a folder next to the install folder's parent entry.
        /// </summary>
        public string StagingRoot;
        public string BaseUrl = "https://updates.example/dl/";
        public string Channel = "stable";
        public string CurrentVersion;
        public string InstallRoot;
        public string StateFolder;
        public string PublicKeyModulusBase64;
        /// <summary>
        /// When this list is empty, VerifySignature falls back to PublicKeyModulusBase64 and then
        /// to UpdaterKeys.
        /// </summary>
        public IReadOnlyList<string> TrustedKeysModulusBase64;
        public string PublicKeyExponentBase64 = "AQAB";
        public HttpMessageHandler Handler;
        /// <summary>
        /// With SeedRoot set, chunks are read from this tree, described by the server manifest for
        /// SeedVersion, and whole-file reuse is turned off.
        /// </summary>
        public string SeedRoot;
        public string SeedVersion;
        /// <summary>
        /// Force makes CheckAsync load the manifest even when the channel version equals
        /// CurrentVersion.
        /// </summary>
        public bool Force;
        /// <summary>
        /// When true, PrepareAsync rehashes each old file and skips whole-file reuse for any whose
        /// size or hash differs.
        /// </summary>
        public bool VerifyInstalledFiles;
        /// <summary>
        /// Workers used by DownloadAll; values below 1 still give one worker.
        /// </summary>
        public int Parallel = 6;
        /// <summary>
        /// Called once per received block, so the limit can change during a download; null, zero or
        /// a negative result means no limit.
        /// </summary>
        public Func<long> BytesPerSecondLimit;
    }

    public sealed class Progress
    {
        public volatile Stage Stage;
        public string TargetVersion, TargetBuildId, TargetInstaller;
        public Dictionary<string, string> TargetNotes = new(StringComparer.OrdinalIgnoreCase);
        public long DownloadTotal, InstallBytes, ReusedBytes;
        long downloaded;
        /// <summary>
        /// Workers add to this counter concurrently, so it is read and changed only through
        /// Interlocked.
        /// </summary>
        public long Downloaded => Interlocked.Read(ref downloaded);
        public long StepDone, StepTotal;
        public volatile bool Paused;
        public string Error;
        /// <summary>
        /// A negative n takes back bytes from a download that failed, so a retry does not count
        /// them twice.
        /// </summary>
        internal void Add(long n) => Interlocked.Add(ref downloaded, n);
    }

    public sealed class VerifyReport
    {
        public int Files, Damaged, Missing;
        public List<string> Problems = new();
        /// <summary>
        /// False when any file is missing or damaged; VerifyAsync also sets Missing to 1 when no
        /// manifest can be loaded.
        /// </summary>
        public bool Ok => Damaged == 0 && Missing == 0;
    }

    readonly Options options;
    readonly HttpClient http;
    readonly PauseGate gate = new();
    readonly Throttle throttle;
    /// <summary>
    /// Set by CheckAsync and read by every later step.
    /// </summary>
    Manifest target;
    string stagingInstall, stagingRoot, chunkCache;
    /// <summary>
    /// Built lazily from target by ChunkSize.
    /// </summary>
    Dictionary<string, long> chunkSizes;

    string ChannelId => !string.IsNullOrEmpty(options.ChannelPlatform) ? options.ChannelPlatform : options.Platform;
    public string StagedInstallPath => stagingInstall;
    public string StagingFolder => stagingRoot;
    public string PendingManifestPath => Path.Combine(options.StateFolder, "pending-" + ChannelId + ".json");
    public string InstalledManifestPath => Path.Combine(options.StateFolder, "installed-" + ChannelId + ".json");

    public readonly Progress State = new();

    public UpdateEngine(Options options)
    {
        this.options = options;
        http = options.Handler != null ? new HttpClient(options.Handler) : new HttpClient();
        http.Timeout = TimeSpan.FromSeconds(60);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TalrarixGamesLauncher/1.0");
        if (!options.BaseUrl.EndsWith("/")) options.BaseUrl += "/";
        // The base URL is normalised on the caller's options object, so each relative path can be
        // appended straight after it.
        throttle = new Throttle(options.BytesPerSecondLimit);
    }

    /// <summary>
    /// Closing the gate stops workers only before they take the next chunk, so a chunk already
    /// being fetched still finishes.
    /// </summary>
    public void Pause() { gate.Close(); State.Paused = true; }
    public void Resume() { gate.Open(); State.Paused = false; }
    public bool IsPaused => State.Paused;

    /// <summary>Download and verify the channel pointer and manifest.</summary>
    public async Task<bool> CheckAsync(CancellationToken cancel)
    {
        // Returns false only for an unforced channel version equal to CurrentVersion; every failed
        // check throws InvalidDataException and leaves target unchanged.
        State.Stage = Stage.Checking;
        string pointerPath = "channels/" + options.Channel + "/" + ChannelId + ".json";
        // The tick-count query string makes each request URL unique, which keeps caches from
        // serving an older pointer.
        byte[] pointer = await GetBytes(pointerPath + "?t=" + DateTime.UtcNow.Ticks, cancel, track: false);
        // The signature file holds Base64 text; trimming removes trailing whitespace or a newline
        // before decoding.
        byte[] signature = Convert.FromBase64String(Encoding.ASCII.GetString(await GetBytes(pointerPath + ".sig?t=" + DateTime.UtcNow.Ticks, cancel, track: false)).Trim());
        if (!VerifySignature(pointer, signature))
        {
            throw new InvalidDataException("update_channel_signature_invalid");
        }
        var doc = JObject.Parse(Encoding.UTF8.GetString(pointer));
        // A pointer signed for another channel or platform is refused here even though its
        // signature is valid.
        if ((string)doc["schema"] != "blackpoint-update-channel-v1"
            || (string)doc["platform"] != ChannelId
            || (string)doc["channel"] != options.Channel)
        {
            throw new InvalidDataException("update_channel_mismatch");
        }
        string version = (string)doc["version"];
        State.TargetVersion = version;
        State.TargetInstaller = (string)doc["installer"] ?? (string)doc["archive"];
        State.TargetNotes = ParseNotes(doc);
        if (version == options.CurrentVersion && !options.Force)
        {
            State.Stage = Stage.UpToDate;
            return false;
        }
        // The manifest is trusted through the SHA-256 carried in the signed pointer, compared as
        // lowercase hex.
        byte[] manifestBytes = await GetBytes((string)doc["manifest"], cancel, track: false);
        if (Hex(Sha256(manifestBytes)) != (string)doc["manifest_sha256"])
        {
            throw new InvalidDataException("update_manifest_hash_mismatch");
        }
        target = ParseManifest(manifestBytes);
        if (target.Version != version) throw new InvalidDataException("update_manifest_version_mismatch");
        State.TargetBuildId = target.BuildId;
        return true;
    }

    /// <summary>Total bytes from the manifest (full install size).</summary>
    public long TargetInstallBytes => target == null ? 0 : target.Files.Where(f => f.Link == null).Sum(f => f.Size);
    /// <summary>
    /// Sums the compressed size of every chunk in the manifest, so this is a full download with no
    /// reuse.
    /// </summary>
    public long TargetDownloadBytes => target == null ? 0 : target.Compressed.Values.Sum();

    /// <summary>Plan, download and assemble into a staging folder.</summary>
    public async Task PrepareAsync(CancellationToken cancel)
    {
        // Throws unless CheckAsync has set target.
        if (target == null) throw new InvalidOperationException("CheckAsync first");
        State.Stage = Stage.Planning;
        string install = Path.GetFullPath(options.InstallRoot).TrimEnd('/', '\\');
        string parent = Path.GetDirectoryName(install);
        stagingRoot = string.IsNullOrEmpty(options.StagingRoot) ? Path.Combine(parent, ".blackpoint-update") : options.StagingRoot;
        // For an InstallRoot of C:\Games\App and version 2.0, files are staged under
        // <stagingRoot>\2.0\App, while the chunk cache in <stagingRoot>\chunks is kept between
        // runs.
        stagingInstall = Path.Combine(stagingRoot, target.Version, Path.GetFileName(install));
        chunkCache = Path.Combine(stagingRoot, "chunks");
        // Any earlier staging of this same version is deleted, so assembly always starts from an
        // empty tree.
        if (Directory.Exists(Path.Combine(stagingRoot, target.Version))) Directory.Delete(Path.Combine(stagingRoot, target.Version), true);
        Directory.CreateDirectory(stagingInstall);
        Directory.CreateDirectory(chunkCache);

        // Reuse source: installed tree or a seed folder. Index our files.
        bool seeded = !string.IsNullOrEmpty(options.SeedRoot);
        string readRoot = seeded ? Path.GetFullPath(options.SeedRoot).TrimEnd('/', '\\') : install;
        var old = seeded ? await LoadServerManifest(options.SeedVersion, cancel) : await LoadInstalledManifest(cancel);
        // Without the install folder there is nothing to reuse, so every chunk must come from the
        // cache or a download.
        if (!seeded && !Directory.Exists(install)) old = null;
        var local = new Dictionary<string, LocalChunk>();
        var oldFiles = new Dictionary<string, FileEntry>(StringComparer.Ordinal);
        if (old != null)
        {
            if (options.VerifyInstalledFiles)
            {
                // StepDone and StepTotal report progress of the optional rehash of the old files.
                State.StepTotal = old.Files.Where(f => f.Link == null).Sum(f => f.Size);
                State.StepDone = 0;
            }
            foreach (var f in old.Files)
            {
                if (f.Link != null) continue;
                cancel.ThrowIfCancellationRequested();
                if (options.VerifyInstalledFiles)
                {
                    string src = Path.Combine(readRoot, f.Path);
                    // A file counts as trusted only if it exists and both its length and hash
                    // match the old manifest.
                    bool trusted = File.Exists(src) && new FileInfo(src).Length == f.Size && Hex(HashFile(src)) == f.Sha256;
                    State.StepDone += f.Size;
                    if (trusted) oldFiles[f.Path] = f;
                }
                else
                {
                    oldFiles[f.Path] = f;
                }
                // Every old chunk is indexed, trusted or not, because AssembleFile rehashes each
                // range it reads; the first file holding a hash wins, and each chunk's offset is
                // the sum of the sizes of the chunks before it.
                long off = 0;
                foreach (var c in f.Chunks)
                {
                    if (!local.ContainsKey(c.Sha)) local[c.Sha] = new LocalChunk { File = Path.Combine(readRoot, f.Path), Offset = off, Size = (int)c.Size };
                    off += c.Size;
                }
            }
        }

        var needed = new HashSet<string>();
        State.InstallBytes = State.ReusedBytes = 0;
        foreach (var f in target.Files)
        {
            if (f.Link != null) continue;
            State.InstallBytes += f.Size;
            // An unchanged file is reused whole, so none of its chunks are needed.
            if (!seeded && oldFiles.TryGetValue(f.Path, out var of) && of.Sha256 == f.Sha256) { State.ReusedBytes += f.Size; continue; }
            foreach (var c in f.Chunks)
            {
                // For example, a changed file with chunks A, B and C where only B is found in an
                // old file counts B as reused and marks A and C for download.
                if (local.ContainsKey(c.Sha)) State.ReusedBytes += c.Size;
                else needed.Add(c.Sha);
            }
        }
        // Chunks already in the cache with a good hash are dropped, and a cache file with a bad
        // hash is deleted.
        needed.RemoveWhere(CachedChunkOk);
        // The download total is measured in compressed bytes, the same units that GetBytes adds to
        // Downloaded.
        State.DownloadTotal = needed.Sum(sha => target.Compressed[sha]);

        State.Stage = Stage.Downloading;
        await DownloadAll(needed, cancel);

        // Assemble the staging tree.
        State.Stage = Stage.Assembling;
        var links = new StringBuilder();
        var modes = new StringBuilder();
        // On a mac build running under a POSIX host, links, copies and permission bits are applied
        // by one shell script instead of .NET calls.
        bool usePosixShell = options.Platform == "mac" && !OperatingSystem.IsWindows();
        foreach (var f in target.Files)
        {
            cancel.ThrowIfCancellationRequested();
            string dest = Path.Combine(stagingInstall, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            if (f.Link != null)
            {
                // Symlink lines go into the modes script, which runs after the hard links and
                // copies.
                if (usePosixShell) modes.Append("ln -sfn ").Append(Quote(f.Link)).Append(' ').Append(Quote(dest)).Append('\n');
                else { if (File.Exists(dest)) File.Delete(dest); File.CreateSymbolicLink(dest, f.Link); }
                continue;
            }
            string src = Path.Combine(readRoot, f.Path);
            bool reuse = !seeded && oldFiles.TryGetValue(f.Path, out var of) && of.Sha256 == f.Sha256 && File.Exists(src);
            if (reuse)
            {
                // Each reused file is tried as a hard link first, and cp -p is used when linking
                // fails.
                if (usePosixShell) links.Append("ln ").Append(Quote(src)).Append(' ').Append(Quote(dest)).Append(" 2>/dev/null || cp -p ").Append(Quote(src)).Append(' ').Append(Quote(dest)).Append('\n');
                else if (!CreateHardLinkSafe(dest, src)) File.Copy(src, dest, true);
            }
            else
            {
                await AssembleFile(f, local, dest, cancel);
            }
            // Only the low 12 permission bits are kept, written in octal; a mode of 33261
            // (0100755) becomes "chmod 755".
            if (usePosixShell) modes.Append("chmod ").Append(Convert.ToString(f.Mode & 4095, 8)).Append(' ').Append(Quote(dest)).Append('\n');
        }
        // Hard links and copies run before the chmod and symlink lines, so the files those lines
        // touch already exist.
        if (usePosixShell) RunShell(links.ToString() + modes.ToString());

        // Precheck before the irreversible swap.
        State.Stage = Stage.Verifying;
        State.StepDone = 0;
        State.StepTotal = target.Files.Where(f => f.Link == null).Sum(f => f.Size);
        // Every staged file is rehashed, reused ones too, so nothing reaches CommitAsync without
        // matching the manifest.
        foreach (var f in target.Files)
        {
            cancel.ThrowIfCancellationRequested();
            if (f.Link != null) continue;
            string p = Path.Combine(stagingInstall, f.Path);
            var info = new FileInfo(p);
            if (!info.Exists || info.Length != f.Size || Hex(HashFile(p)) != f.Sha256)
                throw new InvalidDataException("update_file_verify_failed " + f.Path);
            State.StepDone += f.Size;
        }
        Directory.CreateDirectory(options.StateFolder);
        // The exact manifest bytes are kept as the pending manifest, which CommitAsync later
        // renames to the installed manifest.
        File.WriteAllBytes(PendingManifestPath, target.Bytes);
        State.Stage = Stage.Ready;
    }

    /// <summary>Swap the staged tree into place.</summary>
    public Task CommitAsync()
    {
        // Runs only after a successful PrepareAsync on this same instance, since it uses
        // stagingInstall and stagingRoot from that call.
        if (State.Stage != Stage.Ready) throw new InvalidOperationException("not ready");
        State.Stage = Stage.Committing;
        string install = Path.GetFullPath(options.InstallRoot).TrimEnd('/', '\\');
        string backup = install + ".old-update";
        string pending = PendingManifestPath, manifestPath = InstalledManifestPath;
        bool hadOld = Directory.Exists(install);
        try
        {
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            // The current install is moved aside and not deleted, so a failed swap can put it
            // back.
            if (hadOld) Directory.Move(install, backup);
        }
        catch
        {
            State.Stage = Stage.Failed;
            throw;
        }
        try
        {
            Directory.Move(stagingInstall, install);
            if (File.Exists(manifestPath)) File.Delete(manifestPath);
            // The installed manifest is replaced only after the new tree is in place, so it always
            // describes the files on disk.
            File.Move(pending, manifestPath);
        }
        catch
        {
            // Rollback removes any partly moved tree and moves the backup back into place.
            if (hadOld) { if (Directory.Exists(install)) Directory.Delete(install, true); Directory.Move(backup, install); }
            State.Stage = Stage.Failed;
            throw;
        }
        // Cleanup errors are ignored, since the new install and manifest are already in place.
        try { if (hadOld) Directory.Delete(backup, true); } catch (Exception) { }
        try { Directory.Delete(stagingRoot, true); } catch (Exception) { }
        State.Stage = Stage.Done;
        return Task.CompletedTask;
    }

    /// <summary>Hash installed files against the installed manifest. Report only.</summary>
    public async Task<VerifyReport> VerifyAsync(CancellationToken cancel)
    {
        State.Stage = Stage.Verifying;
        string install = Path.GetFullPath(options.InstallRoot).TrimEnd('/', '\\');
        var manifest = await LoadInstalledManifest(cancel);
        var report = new VerifyReport();
        // With no manifest, Missing is set to 1 so that Ok reports false.
        if (manifest == null) { report.Problems.Add("manifest_unavailable"); report.Missing = 1; return report; }
        State.StepDone = 0;
        State.StepTotal = manifest.Files.Where(f => f.Link == null).Sum(f => f.Size);
        // Hashing runs on a worker thread, and cancellation is checked once per file.
        await Task.Run(() =>
        {
            foreach (var f in manifest.Files)
            {
                cancel.ThrowIfCancellationRequested();
                if (f.Link != null) continue;
                report.Files++;
                string p = Path.Combine(install, f.Path);
                if (!File.Exists(p)) { report.Missing++; report.Problems.Add(f.Path); }
                else if (new FileInfo(p).Length != f.Size || Hex(HashFile(p)) != f.Sha256) { report.Damaged++; report.Problems.Add(f.Path); }
                State.StepDone += f.Size;
            }
        }, cancel);
        // The stage returns to UpToDate whatever the report holds; callers must read report.Ok.
        State.Stage = Stage.UpToDate;
        return report;
    }

    async Task<Manifest> LoadServerManifest(string version, CancellationToken cancel)
    {
        // Null means no reuse source, and PrepareAsync then takes every chunk from the cache or a
        // download.
        if (string.IsNullOrEmpty(version)) return null;
        try
        {
            byte[] b = await GetBytes("manifests/" + ChannelId + "/" + version + ".json", cancel, track: false);
            return ParseManifest(b);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception) { return null; }
    }

    async Task<Manifest> LoadInstalledManifest(CancellationToken cancel)
    {
        if (string.IsNullOrEmpty(options.CurrentVersion)) return null;
        string cache = Path.Combine(options.StateFolder ?? "", "installed-" + ChannelId + ".json");
        try
        {
            if (File.Exists(cache))
            {
                var m = ParseManifest(File.ReadAllBytes(cache));
                // The cached manifest is used only when its version equals CurrentVersion;
                // otherwise the server copy for that version is fetched.
                if (m.Version == options.CurrentVersion) return m;
            }
        }
        catch (Exception) { }
        return await LoadServerManifest(options.CurrentVersion, cancel);
    }

    async Task DownloadAll(HashSet<string> needed, CancellationToken cancel)
    {
        // Largest chunks are queued first.
        var queue = new ConcurrentQueue<string>(needed.OrderByDescending(sha => target.Compressed[sha]));
        var workers = Enumerable.Range(0, Math.Max(1, options.Parallel))
            .Select(_ => Task.Run(async () =>
            {
                while (true)
                {
                    // Each worker waits at the pause gate before taking the next chunk.
                    await gate.WaitAsync(cancel);
                    if (!queue.TryDequeue(out string sha)) break;
                    int attempt = 1;
                    while (true)
                    {
                        try { await DownloadChunk(sha, cancel); break; }
                        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
                        catch (Exception) when (attempt < 5) { await Task.Delay(500 * attempt * attempt, cancel); }
                        attempt++;
                    }
                }
            }, cancel)).ToArray();
        await Task.WhenAll(workers);
    }

    async Task DownloadChunk(string sha, CancellationToken cancel)
    {
        // Chunks are stored under a folder named by the first two hex characters of their hash.
        byte[] lz = await GetBytes("chunks/" + sha.Substring(0, 2) + "/" + sha + ".lz", cancel, track: true);
        byte[] raw;
        try
        {
            // A body that already has the chunk's raw size and hash is taken as stored
            // uncompressed; any other body is decoded as LZMA-alone.
            raw = lz.Length == ChunkSize(sha) && Hex(Sha256(lz)) == sha
                ? lz
                : LzmaAloneDecoder.Decode(lz, -1);
            if (Hex(Sha256(raw)) != sha) throw new InvalidDataException("update_chunk_hash_mismatch " + sha);
        }
        catch { State.Add(-lz.Length); throw; }
        string final = Path.Combine(chunkCache, sha);
        // The thread id in the name keeps two writers of the same chunk on separate temp files; if
        // the final file already exists the temp copy is deleted.
        string tmp = final + ".tmp" + Environment.CurrentManagedThreadId;
        File.WriteAllBytes(tmp, raw);
        if (File.Exists(final)) File.Delete(tmp); else File.Move(tmp, final);
    }

    long ChunkSize(string sha)
    {
        if (chunkSizes == null)
        {
            var all = new Dictionary<string, long>();
            foreach (var f in target.Files)
                if (f.Chunks != null)
                    foreach (var (csha, csize) in f.Chunks)
                        all[csha] = csize;
            chunkSizes = all;
        }
        // -1 for an unknown hash makes the size test in DownloadChunk fail, so the body is
        // decoded.
        return chunkSizes.TryGetValue(sha, out long s) ? s : -1;
    }

    bool CachedChunkOk(string sha)
    {
        string p = Path.Combine(chunkCache, sha);
        if (!File.Exists(p)) return false;
        // Cache files are named by the SHA-256 of their contents, so the name is the check.
        if (Hex(HashFile(p)) == sha) return true;
        File.Delete(p);
        return false;
    }

    async Task AssembleFile(FileEntry f, Dictionary<string, LocalChunk> local, string dest, CancellationToken cancel)
    {
        using (var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            foreach (var (sha, size) in f.Chunks)
            {
                byte[] data = null;
                // A local range that cannot be read or hashes wrong falls back to the cache, and
                // the chunk is downloaded if the cache has no copy.
                if (local.TryGetValue(sha, out var l))
                {
                    data = ReadRange(l.File, l.Offset, l.Size);
                    if (data == null || Hex(Sha256(data)) != sha) data = null;
                }
                if (data == null)
                {
                    string cached = Path.Combine(chunkCache, sha);
                    if (!File.Exists(cached)) await DownloadChunk(sha, cancel);
                    data = File.ReadAllBytes(cached);
                }
                // Guards against a chunk whose bytes disagree with the size listed for this file.
                if (data.Length != size) throw new InvalidDataException("update_chunk_size_mismatch " + sha);
                output.Write(data, 0, data.Length);
            }
        }
    }

    static byte[] ReadRange(string file, long offset, int size)
    {
        try
        {
            using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Returns null when the file is too short, ends early, or cannot be opened;
                // FileShare.ReadWrite lets the read go ahead while others have the file open.
                if (s.Length < offset + size) return null;
                s.Position = offset;
                var b = new byte[size];
                int total = 0;
                while (total < size)
                {
                    int r = s.Read(b, total, size - total);
                    if (r <= 0) return null;
                    total += r;
                }
                return b;
            }
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

    /// <summary>
    /// Returns false off Windows or when the call fails, and the caller then copies the file.
    /// </summary>
    static bool CreateHardLinkSafe(string dest, string source)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try { return CreateHardLink(dest, source, IntPtr.Zero); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Runs the script with /bin/sh and throws with its error output when the exit code is not
    /// zero.
    /// </summary>
    static void RunShell(string body)
    {
        if (string.IsNullOrEmpty(body)) return;
        string path = Path.Combine(Path.GetTempPath(), "bp-update-" + Guid.NewGuid().ToString("N") + ".sh");
        File.WriteAllText(path, body);
        var psi = new ProcessStartInfo("/bin/sh", Arg(path)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        using (var p = Process.Start(psi))
        {
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            File.Delete(path);
            if (p.ExitCode != 0) throw new IOException("update_shell_failed " + err);
        }
    }

    async Task<byte[]> GetBytes(string relative, CancellationToken cancel, bool track)
    {
        long counted = 0;
        try
        {
            using (var response = await http.GetAsync(options.BaseUrl + relative, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                if (!response.IsSuccessStatusCode) throw new HttpRequestException("update_http_" + (int)response.StatusCode + " " + relative);
                // Untracked requests read the whole body at once and are neither counted nor
                // throttled.
                if (!track) return await response.Content.ReadAsByteArrayAsync(cancel);
                long len = response.Content.Headers.ContentLength ?? 0;
                using (var stream = await response.Content.ReadAsStreamAsync(cancel))
                using (var ms = new MemoryStream(len > 0 && len < int.MaxValue ? (int)len : 64 << 10))
                {
                    var buffer = new byte[64 << 10];
                    while (true)
                    {
                        int n = await stream.ReadAsync(buffer, 0, buffer.Length, cancel);
                        if (n <= 0) break;
                        ms.Write(buffer, 0, n);
                        State.Add(n);
                        counted += n;
                        // At a limit of 1,000,000 bytes/s, each 65,536-byte block books about
                        // 0.066 s of the shared budget.
                        await throttle.WaitAsync(n, cancel);
                    }
                    return ms.ToArray();
                }
            }
        }
        catch
        {
            // Bytes counted before a failure are taken back from Downloaded.
            if (counted > 0) State.Add(-counted);
            throw;
        }
    }

    bool VerifySignature(byte[] data, byte[] signature)
    {
        var moduli = options.TrustedKeysModulusBase64;
        if (moduli == null || moduli.Count == 0)
        {
            // With no trusted list, a non-empty single modulus is used unless it equals this
            // built-in string; in that case, and when it is empty, the moduli from UpdaterKeys are
            // used.
            if (!string.IsNullOrEmpty(options.PublicKeyModulusBase64) && options.PublicKeyModulusBase64 != "2QkylcXsFwvnzYfivKjmZ1BxdkwHkIK12RYuJZtImSTCBVEz+fTQZLTpCCkAx6MOnm7S434u/1V0Tn0U9DQQWXDXAI0WYV+iMw6g3SHnefO0hvGGl4q2OdIG0ut3FUxUtz5WXByGYE7v5aTe6kmRSJeOurZ6b5uC6Q23rDuASscNe0dleQntQSC+2HgLKdFTodzRBjyhQ+wwRXRLzUDi/6Nr4xqlcSCrRpOxTS6Q1AelQJXtdNubWBUe8orxUPeFsQzHM87aXtxJe9y5IVWPvtYNXOp6b2bXmfkyR+3P+gVBgZ+0erw98NBSJqEkc0w70HNj9rOGUGZlWUHRcnwcsw==")
                moduli = new[] { options.PublicKeyModulusBase64 };
            else
                moduli = UpdaterKeys.TrustedModuliBase64;
        }
        // The data passes if any modulus checks it as an RSA PKCS#1 v1.5 SHA-256 signature; a
        // modulus that fails to import is skipped.
        foreach (var modulus in moduli)
        {
            if (string.IsNullOrEmpty(modulus)) continue;
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(modulus),
                        Exponent = Convert.FromBase64String(options.PublicKeyExponentBase64)
                    });
                    if (rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return true;
                }
            }
            catch { }
        }
        return false;
    }

    static Dictionary<string, string> ParseNotes(JObject doc)
    {
        var n = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // "notes" may be an object from language code to text or a single string stored under "*";
        // notes_fr and notes_en fill in only languages not already present.
        if (doc["notes"] is JObject obj)
        {
            foreach (var prop in obj.Properties())
            {
                string txt = ((string)prop.Value)?.Trim();
                if (!string.IsNullOrEmpty(txt)) n[prop.Name] = txt;
            }
        }
        else if (doc["notes"] != null && doc["notes"].Type == JTokenType.String)
        {
            string txt = ((string)doc["notes"])?.Trim();
            if (!string.IsNullOrEmpty(txt)) n["*"] = txt;
        }
        string fr = ((string)doc["notes_fr"])?.Trim(), en = ((string)doc["notes_en"])?.Trim();
        if (!string.IsNullOrEmpty(fr) && !n.ContainsKey("fr")) n["fr"] = fr;
        if (!string.IsNullOrEmpty(en) && !n.ContainsKey("en")) n["en"] = en;
        return n;
    }

    sealed class Manifest
    {
        public string Version, BuildId, Root;
        public List<FileEntry> Files;
        /// <summary>
        /// Compressed maps each chunk hash to its size on the server.
        /// </summary>
        public Dictionary<string, long> Compressed;
        /// <summary>
        /// The raw bytes are kept so the pending manifest is written out exactly as it was hashed.
        /// </summary>
        public byte[] Bytes;
    }

    sealed class FileEntry
    {
        /// <summary>
        /// When Link is set the entry is a symlink, and Size, Sha256, Mode and Chunks are left
        /// unset.
        /// </summary>
        public string Path, Sha256, Link;
        public long Size;
        public int Mode;
        public List<(string Sha, long Size)> Chunks;
    }

    static Manifest ParseManifest(byte[] bytes)
    {
        var doc = JObject.Parse(Encoding.UTF8.GetString(bytes));
        if ((string)doc["schema"] != "blackpoint-update-manifest-v1" || (string)doc["codec"] != "lzma-alone") throw new InvalidDataException("update_manifest_schema");
        var m = new Manifest
        {
            Version = (string)doc["version"],
            BuildId = (string)doc["build_id"],
            Root = (string)doc["root"],
            Files = new List<FileEntry>(),
            Compressed = new Dictionary<string, long>(),
            Bytes = bytes
        };
        foreach (var kv in (JObject)doc["chunks"]) m.Compressed[kv.Key] = (long)kv.Value;
        foreach (var jf in (JArray)doc["files"])
        {
            string path = (string)jf["path"];
            // Paths containing ".." or rooted paths are refused, so Path.Combine cannot point
            // outside the install or staging folders.
            if (path.Contains("..") || Path.IsPathRooted(path)) throw new InvalidDataException("update_manifest_path");
            if (jf["link"] != null) { m.Files.Add(new FileEntry { Path = path, Link = (string)jf["link"] }); continue; }
            var entry = new FileEntry { Path = path, Size = (long)jf["size"], Sha256 = (string)jf["sha256"], Mode = (int)jf["mode"], Chunks = new List<(string, long)>() };
            // Each chunk is a two-item array of hash and uncompressed size, in file order.
            foreach (JArray pair in (JArray)jf["chunks"]) entry.Chunks.Add(((string)pair[0], (long)pair[1]));
            m.Files.Add(entry);
        }
        return m;
    }

    static byte[] Sha256(byte[] data) { using (var s = SHA256.Create()) return s.ComputeHash(data); }

    static byte[] HashFile(string path)
    {
        using (var sha = SHA256.Create())
        using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            return sha.ComputeHash(s);
    }

    /// <summary>
    /// Lowercase hex, matching the hash strings that are compared with == against the manifest and
    /// chunk names.
    /// </summary>
    static string Hex(byte[] b) { var sb = new StringBuilder(b.Length * 2); foreach (byte x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }
    /// <summary>
    /// Wraps the text in single quotes for sh, writing each quote inside it as '\''; it's becomes
    /// 'it'\''s'.
    /// </summary>
    static string Quote(string s) { return "'" + s.Replace("'", "'\\''") + "'"; }
    static string Arg(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

    sealed class PauseGate
    {
        /// <summary>
        /// A completed source means open; Close puts in a new pending one, and Open completes it.
        /// </summary>
        volatile TaskCompletionSource<bool> open = Done();
        static TaskCompletionSource<bool> Done()
        {
            var t = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            t.SetResult(true);
            return t;
        }
        public void Close() { if (open.Task.IsCompleted) open = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously); }
        public void Open() { open.TrySetResult(true); }
        public async Task WaitAsync(CancellationToken cancel)
        {
            var current = open.Task;
            if (current.IsCompleted) return;
            var cancelled = new TaskCompletionSource<bool>();
            using (cancel.Register(() => cancelled.TrySetCanceled(cancel)))
                await await Task.WhenAny(current, cancelled.Task);
        }
    }

    /// <summary>Token bucket across all download workers.</summary>
    sealed class Throttle
    {
        readonly Func<long> limit;
        /// <summary>
        /// Stopwatch timestamp at which the budget booked so far runs out.
        /// </summary>
        long nextFree;
        readonly object sync = new();
        public Throttle(Func<long> limit) { this.limit = limit; }
        public async Task WaitAsync(int bytes, CancellationToken cancel)
        {
            long rate = limit == null ? 0 : limit();
            if (rate <= 0) return;
            double delay;
            lock (sync)
            {
                long now = Stopwatch.GetTimestamp();
                long start = Math.Max(now, nextFree);
                // Each call books bytes/rate seconds after the later of now and nextFree, then
                // waits until its booked start, which spreads all workers over one rate.
                nextFree = start + (long)((double)bytes / rate * Stopwatch.Frequency);
                delay = (double)(start - now) / Stopwatch.Frequency;
            }
            if (delay > 0) await Task.Delay(TimeSpan.FromSeconds(delay), cancel);
        }
    }

    /// <summary>
    /// Where an old copy of a chunk lives: file, byte offset and length.
    /// </summary>
    struct LocalChunk { public string File; public long Offset; public int Size; }
}
