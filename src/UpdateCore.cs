/*
 * Keeps an install directory in step with a signed release list. Run holds an exclusive lock file,
 * loads the installed release and any pending one, and fetches the latest list only when nothing
 * is pending. It refuses a lower release number, or a different digest under the same number.
 * Install then finds changed files by stamp or hash, downloads each distinct hash once with up to
 * four parallel workers, writes the pending marker and swaps files in. It then deletes files the
 * new release drops, records stamps and the installed envelope, and only then removes the marker.
 * Every path is built by Resolve, which throws on reparse points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Supper
{
    // Pure installation engine. No WinForms types are exposed and every operation owns only
    // relative paths under its root.
    internal sealed partial class UpdateCore
    {
        /// <summary>
        /// Caps manifest bytes read from disk or network, and the serializer's MaxJsonLength.
        /// </summary>
        private const int ManifestLimit = 12 * 1024 * 1024;
        /// <summary>
        /// 256 KiB, shared by hashing, downloading and manifest reading.
        /// </summary>
        private const int BufferSize = 256 * 1024;
        /// <summary>
        /// Sets both the Parallel.ForEach degree and the HTTP connection limit, so each worker can
        /// hold its own connection.
        /// </summary>
        private const int DownloadWorkers = 4;
        /// <summary>
        /// Holds the signed envelope of a release being applied. While it exists, Run resumes that
        /// release instead of fetching a new one.
        /// </summary>
        private const string Pending = "_Update/applying.json";
        /// <summary>
        /// Envelope of the last fully applied release; its number and digest are the floor the next
        /// release must meet.
        /// </summary>
        private const string Installed = "_Update/last-release.json";
        /// <summary>
        /// Maps each managed path to its hash and last-write ticks, letting FindChanges skip
        /// rehashing unchanged non-executables.
        /// </summary>
        private const string Inventory = "_Update/file-stamps.json";
        internal const string Launcher = "Supper.exe";
        internal const string Game = "Bin64/Game.exe";
        // First release that installs the boot assets the launcher reads before it can update itself.
        private const long StartupFilesSince = 2026121106;
        // First release with the encoding setting: launchers from an earlier release never read the file.
        private const long LocaleFileSince = 2026121107;
        private const string LegacyResources = "Bin/FairyResources.cfg";
        /// <summary>
        /// The file SetGameCodePage edits; from LocaleFileSince on it is a required entry.
        /// </summary>
        internal const string LegacyConfig = "Bin/System.cfg";
        /// <summary>
        /// Must appear with a size above zero in every release Parse accepts.
        /// </summary>
        private static readonly string[] Required = { Launcher, Game, "Patch/LoginServer.txt" };
        private static readonly string[] StartupFiles = { LegacyResources, "Bin64/ccore.dat" };
        /// <summary>
        /// Matches a whole System_CodePage line, ignoring case and leading blanks; Multiline makes
        /// ^ anchor at each line, and [^\r\n]* stops before the line break.
        /// </summary>
        private static readonly Regex CodePageOption = new Regex(@"^[ \t]*System_CodePage[ \t]*=[^\r\n]*", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
        /// <summary>
        /// The lookahead stops the match before an optional CR, so text inserted at the end of the
        /// match lands ahead of the header's line break. For "[Variable]\r\nA=1" the match is 10
        /// characters long.
        /// </summary>
        private static readonly Regex VariableSection = new Regex(@"^[ \t]*\[Variable\][ \t]*(?=\r?$)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
        // Hash values cross local APIs as prefixes; only the canonical lower-case form is executable.
        private static readonly Regex HashFormat = new Regex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Rejects a Windows device name as a component, bare or with an extension, e.g. "COM1" or
        /// "nul.txt", including the superscript-digit forms.
        /// </summary>
        private static readonly Regex DeviceName = new Regex(@"\A(?:CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Any component equal to one of these names, ignoring case and at any depth, disqualifies
        /// a manifest path.
        /// </summary>
        private static readonly HashSet<string> PrivateParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "accounts", "logs", "log", "cache", "screenshots", "uidebug", "gmtool", "fjqhgmtoolsoso", "debuglistbox", "login.json", "mybase.json", "settings.dat" };
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = ManifestLimit, RecursionLimit = 12 };
        /// <summary>
        /// Absolute root; every relative path is combined onto it by Resolve.
        /// </summary>
        private readonly string root;
        private readonly Uri endpoint;
        /// <summary>
        /// Receives a message and a percent: 0 when checking for an update, up to 10 while
        /// scanning, 10 to 90 while downloading and 94 while applying.
        /// </summary>
        private readonly Action<string, int> progress;
        /// <summary>
        /// Queried both before and after downloading, because a download can take long enough for
        /// the game to be started.
        /// </summary>
        private readonly Func<bool> gameRunning;

        internal UpdateCore(string root, Action<string, int> progress, Func<bool> gameRunning)
        {
            this.root = new DirectoryInfo(root).FullName;
            this.progress = progress;
            this.gameRunning = gameRunning;
            endpoint = new Uri(Environment.GetEnvironmentVariable("SUPPER_CHANNEL") ?? Trust.Channel, UriKind.Absolute);
            // Accepts HTTPS, or plain HTTP only when the host is loopback.
            if (endpoint.Scheme != Uri.UriSchemeHttps && (!endpoint.IsLoopback || endpoint.Scheme != Uri.UriSchemeHttp)) throw new ArgumentException("Địa chỉ cập nhật phải dùng HTTPS.");
        }

        /// <summary>
        /// FileShare.None makes a second open fail while the returned stream is alive, so the
        /// caller must dispose it to release the lock; Run does so with using.
        /// </summary>
        internal FileStream AcquireLock()
        {
            string path = Resolve("_Update/update.lock");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        internal bool HasPendingUpdate { get { return File.Exists(Resolve(Pending)); } }

        /// <summary>
        /// Combines one component at a time and checks every prefix, the root included, for a
        /// reparse point. For "_Update/Download/x.bin" that is the root, then root\_Update,
        /// root\_Update\Download and the file itself.
        /// </summary>
        internal string Resolve(string path)
        {
            string combined = root;
            RejectLink(combined);
            foreach (string part in path.Split('/'))
            {
                combined = Path.Combine(combined, part);
                RejectLink(combined);
            }
            return combined;
        }

        /// <summary>
        /// A missing path makes GetAttributes throw one of the two swallowed exceptions, so absence
        /// passes and only an existing link throws.
        /// </summary>
        private static void RejectLink(string path)
        {
            // Managed paths are absent on first install. Once a path exists every component must be
            // a real file or directory, never a link that moves verified content outside the release.
            try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Thư mục cài đặt có liên kết: " + Path.GetFileName(path)); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Allows up to 220 characters, either one of four fixed root files or at least two
        /// components under the listed top folders; Patch permits only two exact files.
        /// </summary>
        private static bool IsManagedPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 220) return false;
            if (path == Launcher || path == "Vao Supper.cmd" || path == LegacyResources || path == LegacyConfig) return true;
            string[] parts = path.Split('/');
            // "Data/a.ccs" passes, but "Data" alone (one part) and "Other/x" fail. The top-folder
            // test uses ordinal, case-sensitive equality.
            if (parts.Length < 2 || !new[] { "Bin64", "Data", "Patch", "Helper", "Auto" }.Contains(parts[0])) return false;
            if (parts[0] == "Patch" && path != "Patch/LoginServer.txt" && path != "Patch/RemoteAddr.txt") return false;
            // Account files live under the root too; publication must never turn them into release state.
            return !parts.Any(part => part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                DeviceName.IsMatch(part) || PrivateParts.Contains(part) || part.StartsWith(".") || part.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || part.IndexOf(".bak", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Verifies before trusting anything. It decodes the envelope, checks an RSA PKCS#1 SHA-256
        /// signature over the raw manifest bytes, and only then deserializes and validates the
        /// manifest.
        /// </summary>
        private Release Parse(byte[] bytes)
        {
            try
            {
                SignedEnvelope envelope = Json.Deserialize<SignedEnvelope>(Encoding.UTF8.GetString(bytes));
                byte[] manifest = Convert.FromBase64String(envelope.manifest);
                byte[] signature = Convert.FromBase64String(envelope.signature);
                using (RSA key = RSA.Create())
                {
                    // Public key from Trust, or the modulus the SUPPER_MODULUS setting names.
                    key.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Environment.GetEnvironmentVariable("SUPPER_MODULUS") ?? Trust.Modulus), Exponent = Convert.FromBase64String(Trust.Exponent) });
                    if (!key.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new FormatException("Signature");
                }
                Release release = Json.Deserialize<Release>(Encoding.UTF8.GetString(manifest));
                // Requires schema 1, the expected product, a positive release number and a file
                // list of at most 40000 entries.
                if (release.schema != 1 || release.product != "Supper" || release.release <= 0 || release.files == null || release.files.Count > 40000) throw new FormatException("Product or release");
                // Case-insensitive, so "Data/A" and "data/a" count as duplicates, matching how
                // Windows resolves them.
                HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Records each hash's size; because downloads are grouped by hash, one hash with
                // two sizes is rejected.
                Dictionary<string, long> content = new Dictionary<string, long>();
                foreach (ReleaseFile file in release.files)
                {
                    // Each entry must be non-null and managed, with a unique path, a 64-character
                    // lower-case hex hash and a non-negative size.
                    if (file == null || !IsManagedPath(file.path) || !paths.Add(file.path) || file.sha256 == null || !HashFormat.IsMatch(file.sha256) || file.size < 0 || content.TryGetValue(file.sha256, out long size) && size != file.size) throw new FormatException("File in manifest");
                    content[file.sha256] = file.size;
                }
                // On a case-insensitive disk, `Data` and `Data/File.ccs` cannot both be materialized.
                foreach (string path in paths) for (int i = path.IndexOf('/'); i >= 0; i = path.IndexOf('/', i + 1)) if (paths.Contains(path.Substring(0, i))) throw new FormatException("Path collision");
                // Releases before the startup-asset marker must stay installable by the per-machine
                // previous launcher even though it never downloads ccore.dat or FairyResources.cfg.
                IEnumerable<string> requiredByRelease = release.release < StartupFilesSince ? Required : Required.Concat(StartupFiles);
                // A release introducing the encoding setting must carry a non-empty System.cfg, or no
                // client could ever see the new behavior. Earlier releases simply do not ship the file.
                IEnumerable<string> requiredFiles = release.release >= LocaleFileSince ? requiredByRelease.Concat(new[] { LegacyConfig }) : requiredByRelease;
                // The launcher cannot materialize a manifest without its update assets, so every
                // file needed before an update can run keeps a required role in every release.
                if (requiredFiles.Any(path => !release.files.Any(file => file.path == path && file.size > 0))) throw new FormatException("Required file");
                // Keeps the exact envelope bytes so they can be written to disk and re-verified
                // when ReadRelease loads them.
                release.Envelope = bytes;
                // The digest covers the manifest rather than the envelope; Run compares it to tell
                // two lists apart under one release number.
                using (SHA256 sha = SHA256.Create()) release.Digest = Hex(sha.ComputeHash(manifest));
                return release;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NullReferenceException || ex is FormatException || ex is InvalidOperationException || ex is CryptographicException)
            {
                // Turns the listed failures into InvalidDataException, which Run does not treat as
                // a transport error, so it never triggers the offline fallback; other exception
                // types pass through unchanged.
                throw new InvalidDataException("Chữ ký hoặc danh sách tệp cập nhật Supper không hợp lệ.", ex);
            }
        }

        /// <summary>
        /// Returns null when the file is absent, throws above the size cap, and otherwise
        /// re-verifies the signature on every read.
        /// </summary>
        private Release ReadRelease(string path)
        {
            FileInfo info = new FileInfo(Resolve(path));
            if (!info.Exists) return null;
            if (info.Length > ManifestLimit) throw new InvalidDataException("Danh sách tệp vượt giới hạn.");
            return Parse(File.ReadAllBytes(info.FullName));
        }

        /// <summary>
        /// Resolves the resource against the endpoint. Redirects are not followed, so only the
        /// status codes callers accept (200, or 206 for ranges) get through.
        /// </summary>
        private HttpWebRequest Request(string resource)
        {
            HttpWebRequest request = WebRequest.CreateHttp(new Uri(endpoint, resource));
            request.AllowAutoRedirect = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "Supper-Launcher/1";
            request.ServicePoint.ConnectionLimit = DownloadWorkers;
            return request;
        }

        /// <summary>
        /// Registering Abort on the token ends a blocked GetResponse or Read when cancelled.
        /// </summary>
        private Release FetchRelease(CancellationToken token)
        {
            HttpWebRequest request = Request("latest.json");
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            using (token.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (MemoryStream output = new MemoryStream())
            {
                // Rejects a declared oversize body early; an unknown length (-1) passes here and
                // is caught by the loop as bytes arrive.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > ManifestLimit) throw new InvalidDataException("Máy chủ không trả về bản cập nhật hợp lệ.");
                byte[] buffer = new byte[BufferSize];
                for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    token.ThrowIfCancellationRequested();
                    if (output.Length + read > ManifestLimit) throw new InvalidDataException("Danh sách tệp vượt giới hạn.");
                    output.Write(buffer, 0, read);
                }
                return Parse(output.ToArray());
            }
        }

        /// <summary>
        /// Turns "AB-0F" into "ab0f", the same lower-case form HashFormat demands.
        /// </summary>
        private static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }
        private static string Hash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan)) return Hex(sha.ComputeHash(stream)); }
        /// <summary>
        /// The length check runs first, so a file of the wrong size is never hashed.
        /// </summary>
        private bool Matches(string file, ReleaseFile expected) { FileInfo info = new FileInfo(file); return info.Exists && info.Length == expected.size && Hash(file) == expected.sha256; }
        /// <summary>
        /// Replaces an existing target without a backup, otherwise moves; either way the source
        /// file is consumed.
        /// </summary>
        private static void MoveIntoPlace(string source, string target)
        {
            if (File.Exists(target)) File.Replace(source, target, null);
            else File.Move(source, target);
        }

        // Latin-1 preserves every byte, so the file is edited without interpreting it at all.
        internal void SetGameCodePage()
        {
            Encoding bytes = Encoding.GetEncoding(28591);
            string path = Resolve(LegacyConfig);
            // A missing config is treated as empty, so it gets created with a new section.
            string config = File.Exists(path) ? bytes.GetString(File.ReadAllBytes(path)) : "";
            // Rewrites every existing option line; when none exists this leaves the text unchanged
            // and the branch below adds one.
            string updated = CodePageOption.Replace(config, "System_CodePage=1258");
            if (!CodePageOption.IsMatch(config))
            {
                // Uses CRLF if the file has any CRLF or has no LF at all (the empty case
                // included), otherwise LF.
                string eol = (config.Contains("\r\n") || !config.Contains("\n")) ? "\r\n" : "\n";
                Match section = VariableSection.Match(config);
                // "[Variable]\r\nA=1" becomes "[Variable]\r\nSystem_CodePage=1258\r\nA=1". With no
                // section, "A=1" becomes "A=1\r\n[Variable]\r\nSystem_CodePage=1258\r\n". Only the
                // first section header is used.
                updated = section.Success
                    ? config.Insert(section.Index + section.Length, eol + "System_CodePage=1258")
                    : config + (config.Length == 0 || config.EndsWith("\n") ? "" : eol) + "[Variable]" + eol + "System_CodePage=1258" + eol;
            }
            // Padding, ordering and a final line without EOL all survive byte-for-byte when nothing changes.
            if (updated != config) WriteAtomic(LegacyConfig, bytes.GetBytes(updated));
        }

        /// <summary>
        /// Writes a sibling ".next" file, forces it to disk with Flush(true), then swaps it in, so
        /// the target holds either the old or the new full content. A leftover ".next" is
        /// overwritten by FileMode.Create.
        /// </summary>
        private void WriteAtomic(string relative, byte[] bytes)
        {
            string target = Resolve(relative);
            string next = Resolve(relative + ".next");
            using (FileStream output = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            MoveIntoPlace(next, target);
        }

        private Dictionary<string, FileStamp> ReadInventory()
        {
            FileInfo info = new FileInfo(Resolve(Inventory));
            // A missing, oversized or unparsable inventory, or a null result, becomes an empty
            // map, which only costs extra hashing.
            if (info.Exists && info.Length <= ManifestLimit) try { return Json.Deserialize<Dictionary<string, FileStamp>>(File.ReadAllText(info.FullName)) ?? new Dictionary<string, FileStamp>(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
            return new Dictionary<string, FileStamp>();
        }

        /// <summary>
        /// Returns the desired entries whose on-disk copy must be replaced. A missing file or one
        /// of the wrong size is always a change; otherwise a matching stamp or hash skips it.
        /// </summary>
        private List<ReleaseFile> FindChanges(Release desired, Release installed, CancellationToken token)
        {
            Dictionary<string, FileStamp> stamps = ReadInventory();
            // Keys are unique because Parse already rejected duplicate paths, even those differing
            // only in case.
            Dictionary<string, ReleaseFile> old = installed == null ? new Dictionary<string, ReleaseFile>() : installed.files.ToDictionary(file => file.path);
            List<ReleaseFile> changes = new List<ReleaseFile>();
            int checkedFiles = 0;
            foreach (ReleaseFile item in desired.files)
            {
                token.ThrowIfCancellationRequested();
                // Reports every 40 files on a 0 to 10 scale. With 400 files, file 361 gives
                // 10*361/400 = 9; the long cast keeps the product from overflowing.
                if (checkedFiles++ % 40 == 0) progress("Đang kiểm tra tệp game…", (int)(10 * checkedFiles / (long)desired.files.Count));
                FileInfo info = new FileInfo(Resolve(item.path));
                // An existing file marked as default is kept; the shipped copy is only a seed.
                if (info.Exists && item.IsDefault) continue;
                if (info.Exists && info.Length == item.size)
                {
                    bool executable = info.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) || info.Extension.Equals(".dll", StringComparison.OrdinalIgnoreCase);
                    // Never trust size+time for executable state.
                    if (!executable && old.TryGetValue(item.path, out ReleaseFile previous) && previous.sha256 == item.sha256 && stamps.TryGetValue(item.path, out FileStamp stamp) && stamp != null && stamp.sha256 == item.sha256 && stamp.lastWrite == info.LastWriteTimeUtc.Ticks) continue;
                    if (Hash(info.FullName) == item.sha256) continue;
                }
                changes.Add(item);
            }
            return changes;
        }

        /// <summary>
        /// Blob files are named by hash: ".part" while downloading, ".bin" as the finished source
        /// Install reads, ".copy" for duplicate targets.
        /// </summary>
        private string Blob(ReleaseFile file, string extension) { return Resolve("_Update/Download/" + file.sha256 + extension); }
        /// <summary>
        /// A leftover longer than the signed size counts as 0, so that download starts over.
        /// </summary>
        private long PartialLength(ReleaseFile file) { FileInfo part = new FileInfo(Blob(file, ".part")); return part.Exists && part.Length <= file.size ? part.Length : 0; }

        /// <summary>
        /// Resumes from the partial length with Range plus If-Range carrying the quoted hash. For
        /// size 1000 and start 400 it expects "bytes 400-999/1000" and a length of 600.
        /// </summary>
        private void FetchBlob(ReleaseFile file, string path, CancellationToken token, Action<int> received)
        {
            long start = PartialLength(file);
            HttpWebRequest request = Request("files/" + file.sha256);
            if (start > 0) { request.AddRange(start); request.Headers[HttpRequestHeader.IfRange] = "\"" + file.sha256 + "\""; }
            using (token.Register(request.Abort)) using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // A full 200 body means the server ignored the range, so writing restarts with
                // FileMode.Create and discards the partial bytes.
                if (response.StatusCode == HttpStatusCode.OK) start = 0;
                else if (start == 0 || response.StatusCode != HttpStatusCode.PartialContent || response.Headers[HttpResponseHeader.ContentRange] != FormattableString.Invariant($"bytes {start}-{file.size - 1}/{file.size}")) throw new InvalidDataException("Máy chủ trả sai phần tệp cần tải.");
                // An unknown length (-1) never equals size minus start, so such responses fail
                // here too.
                if (response.ContentLength != file.size - start) throw new InvalidDataException("Kích thước tệp tải về không khớp danh sách đã ký.");
                using (Stream input = response.GetResponseStream()) using (FileStream output = new FileStream(path, start > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
                {
                    byte[] buffer = new byte[BufferSize];
                    long completed = start;
                    for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;)
                    {
                        token.ThrowIfCancellationRequested();
                        completed += read;
                        // Stops as soon as the body runs past the signed size, before the extra
                        // bytes are written.
                        if (completed > file.size) throw new InvalidDataException("Tệp tải về vượt kích thước đã ký.");
                        output.Write(buffer, 0, read); received(read);
                    }
                    // Data reaches the disk before completeness is judged; after a short body,
                    // what was written stays in path for a later resume.
                    output.Flush(true);
                    if (completed != file.size) throw new IOException("Tải bị gián đoạn. Bấm Thử lại để tải tiếp.");
                }
            }
        }

        /// <summary>
        /// Leaves the verified blob at Blob(file, ".bin") for Install. A ".bin" that already
        /// matches is kept; otherwise the ".part" is filled or resumed and must match the signed
        /// size and hash before it becomes the ".bin". Without download a missing blob is an error.
        /// </summary>
        private void PrepareBlob(ReleaseFile file, bool download, CancellationToken token, Action<int> received)
        {
            string blob = Blob(file, ".bin"), part = Blob(file, ".part");
            if (Matches(blob, file)) return;
            if (!download) throw new IOException("Thiếu tệp đã tải của bản cập nhật. Hãy mở lại launcher.");
            FetchBlob(file, part, token, received);
            if (!Matches(part, file)) { File.Delete(part); throw new InvalidDataException("Tệp tải về không khớp danh sách đã ký."); }
            MoveIntoPlace(part, blob);
        }

        private long PrepareDownloads(ReleaseFile[] downloads, bool applyHelper, CancellationToken token)
        {
            // Clamped to at least 1 so the percent division cannot divide by zero when every file
            // is empty.
            long total = Math.Max(1, downloads.Sum(file => file.size));
            // Existing partial bytes are counted once up front, so resumed work shows as already
            // done.
            long existing = downloads.Sum(PartialLength), transferred = 0, verified = 0;
            object progressLock = new object();
            int lastPercent = -1;
            // Maps bytes to 10..90 percent. With a 200 MB total, 50 MB existing and 30 MB
            // transferred, current is 80 MB and the percent is 10+80*80/200 = 42. The lock
            // serializes workers, and the percent only rises.
            Action report = () =>
            {
                lock (progressLock)
                {
                    long current = Math.Min(total, Math.Max(verified, existing + transferred));
                    int percent = (int)(10 + 80 * current / total);
                    if (percent <= lastPercent) return;
                    lastPercent = percent;
                    progress(string.Format("Đang tải {0:N0}/{1:N0} MB…", current / 1048576, total / 1048576), percent);
                }
            };
            Action<int> received = bytes =>
            {
                Interlocked.Add(ref transferred, bytes);
                report();
            };
            ExceptionDispatchInfo failure = null;
            // The linked source lets the first failure cancel every other worker through
            // stop.Token, while still following the caller's token.
            using (CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(token))
                Parallel.ForEach(downloads, new ParallelOptions { MaxDegreeOfParallelism = DownloadWorkers }, (file, loop) =>
                {
                    if (stop.IsCancellationRequested) { loop.Stop(); return; }
                    // PrepareBlob gets the inverse of applyHelper; verified grows only after a
                    // whole file is prepared.
                    try { PrepareBlob(file, !applyHelper, stop.Token, received); Interlocked.Add(ref verified, file.size); report(); }
                    catch (Exception ex) { if (Interlocked.CompareExchange(ref failure, ExceptionDispatchInfo.Capture(ex), null) == null) stop.Cancel(); loop.Stop(); }
                });
            // A caller cancellation takes precedence over a worker failure; failure.Throw then
            // rethrows with the original stack.
            token.ThrowIfCancellationRequested();
            if (failure != null) failure.Throw();
            // Counts only bytes received in this run, not partials that were already on disk.
            return transferred;
        }

        private UpdateResult Install(Release desired, Release old, bool applyHelper, bool offline, CancellationToken token)
        {
            UpdateResult result = new UpdateResult { Release = desired.release, Offline = offline };
            List<ReleaseFile> changes = FindChanges(desired, old, token);
            HashSet<string> desiredPaths = new HashSet<string>(desired.files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
            // Stale files are non-default entries of the old release that the new one no longer
            // lists; they are deleted after the swap.
            ReleaseFile[] stale = old == null ? Array.Empty<ReleaseFile>() : old.files.Where(file => !file.IsDefault && !desiredPaths.Contains(file.path)).ToArray();
            // Offline nothing can be downloaded, so any change throws; otherwise the installed
            // release stands and stale files are left alone.
            if (offline) { if (changes.Count != 0) throw new IOException("Máy chủ cập nhật chưa phản hồi và bản đang cài thiếu tệp."); return result; }
            if (changes.Count != 0 || stale.Length != 0) { if (gameRunning()) throw new IOException("Hãy thoát game đang mở rồi bấm Thử lại."); }
            IGrouping<string, ReleaseFile>[] downloads = changes.GroupBy(file => file.sha256).ToArray();
            if (downloads.Length != 0)
            {
                Directory.CreateDirectory(Resolve("_Update/Download"));
                // Estimates the bytes still needed. For one hash with three paths, 10 MB in size
                // and 4 MB already partial, that is 6 + 2*10 = 26 MB, since every extra target
                // needs its own copy.
                long needed = downloads.Sum(group => { ReleaseFile item = group.First(); return new FileInfo(Blob(item, ".bin")).Exists ? 0 : item.size - PartialLength(item); });
                needed += downloads.Sum(group => (group.Count() - 1) * group.First().size);
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(root));
                if (drive.AvailableFreeSpace < needed) throw new IOException("Ổ đĩa không đủ chỗ trống để chuẩn bị bản cập nhật.");
                result.TransferredBytes = PrepareDownloads(downloads.Select(group => group.First()).ToArray(), applyHelper, token);
            }
            token.ThrowIfCancellationRequested();
            if (changes.Count > 0 || stale.Length != 0) { if (gameRunning()) throw new IOException("Hãy thoát game đang mở rồi bấm Thử lại."); }
            // Written before the first file is touched, so an interrupted apply resumes the same
            // release on the next Run.
            if (changes.Count > 0 || stale.Length != 0) WriteAtomic(Pending, desired.Envelope);
            // When the launcher itself changes outside helper mode, this returns with files
            // untouched and LaunchApplyHelper set; a Run with applyHelper true then finds the
            // marker and applies it.
            if (!applyHelper && changes.Any(file => file.path == Launcher)) { result.LaunchApplyHelper = true; return result; }
            progress("Đang áp dụng bản cập nhật…", 94);
            // False sorts before true, so groups holding the launcher go last, and within a group
            // the launcher path goes last.
            foreach (IGrouping<string, ReleaseFile> group in downloads.OrderBy(group => group.Any(file => file.path == Launcher)))
            {
                ReleaseFile[] jobs = group.OrderBy(file => file.path == Launcher).ToArray();
                for (int i = 0; i < jobs.Length; i++)
                {
                    ReleaseFile item = jobs[i];
                    string target = Resolve(item.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    string source = Blob(item, ".bin");
                    // Every target but the last gets a ".copy" moved in; the last consumes the
                    // ".bin" itself. Three paths thus make two copies and one move.
                    if (i < jobs.Length - 1) { string copy = Blob(item, ".copy"); File.Copy(source, copy, true); MoveIntoPlace(copy, target); }
                    else MoveIntoPlace(source, target);
                    result.ReplacedFiles++;
                }
            }
            foreach (ReleaseFile file in stale) File.Delete(Resolve(file.path));
            // Stamps are read after replacement, so the next FindChanges can skip these files;
            // default files are excluded because only their existence is checked.
            Dictionary<string, FileStamp> inventory = desired.files.Where(file => !file.IsDefault).ToDictionary(file => file.path, file => new FileStamp { sha256 = file.sha256, lastWrite = File.GetLastWriteTimeUtc(Resolve(file.path)).Ticks });
            WriteAtomic(Inventory, Encoding.UTF8.GetBytes(Json.Serialize(inventory)));
            // The marker is deleted last, so a crash before that point just re-applies the same
            // release.
            WriteAtomic(Installed, desired.Envelope);
            File.Delete(Resolve(Pending));
            return result;
        }

        internal UpdateResult Run(bool applyHelper, CancellationToken token)
        {
            using (AcquireLock())
            {
                // Both files are re-verified; either may be null.
                Release installedRelease = ReadRelease(Installed), pending = ReadRelease(Pending);
                // Helper mode only applies a prepared release and never fetches one.
                if (applyHelper && pending == null) throw new IOException("Không có bản cập nhật cần cài.");
                Release desired = pending;
                bool offline = false;
                if (desired == null)
                {
                    progress("Đang kiểm tra bản cập nhật Supper…", 0);
                    try { desired = FetchRelease(token); }
                    // Only transport failures may fall back. A bad signature, schema or identity is an active
                    // supply-chain mismatch and must not be laundered into a launchable offline state.
                    catch (WebException ex) when (installedRelease != null && !token.IsCancellationRequested && ex.Status != WebExceptionStatus.TrustFailure && ex.Status != WebExceptionStatus.SecureChannelFailure) { ex.Response?.Dispose(); desired = installedRelease; offline = true; }
                }
                // Offline, desired is the installed release itself, so this check passes; a
                // pending or fetched release must not be older, or the same number with another
                // digest.
                if (installedRelease != null && (desired.release < installedRelease.release || (desired.release == installedRelease.release && desired.Digest != installedRelease.Digest))) throw new InvalidDataException("Máy chủ trả bản Supper cũ hoặc phiên bản không khớp.");
                return Install(desired, installedRelease, applyHelper, offline, token);
            }
        }
    }
}
