/*
 * Lays out the content-addressed download cache on disk and fetches cache objects over HTTPS.
 * CachePathPolicy turns a DownloadSpec into CacheObjectPaths after checking the hash and file-name
 * shape. It guards each directory level through CacheFileSafety, whose helpers check a path for
 * reparse points again before opening, deleting or moving it. Work on one object is serialized
 * through an unshared lease file. HttpDownloadTransport accepts only the exact URL the catalog
 * should contain and derives the mirror URL from its path. It holds the current source as state
 * shared by ResetForOperation, TryActivateSecondary and Open, and maps WebException failures to
 * typed DownloadTransportExceptions.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Bribetro.LostArkManager.Install;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.Download
{
    /// <summary>
    /// The six paths of one cache object: &lt;root&gt;\objects\&lt;SHA256&gt;\&lt;file&gt; with its
    /// completion marker, partial and resume metadata beside it.
    /// </summary>
    internal sealed class CacheObjectPaths
    {
        internal string Root;
        internal string ObjectDirectory;
        internal string FinalPath;
        internal string CompletionPath;
        internal string PartialPath;
        internal string ResumePath;
        internal string ResumeV2Path;
        internal string LeasePath;
    }

    /// <summary>
    /// Lays out the download cache under one root and hands out one exclusive lease per object.
    /// </summary>
    internal sealed class CachePathPolicy
    {
        internal const string CompletionFileName = "complete.v1";
        internal const string LeaseFileName = "lease.v1";
        /// <summary>
        /// Only uppercase hex is accepted, exactly 64 characters, so lowercase hashes are refused
        /// rather than mapped to a second directory.
        /// </summary>
        private static readonly Regex ShaPattern = new Regex(@"\A[A-F0-9]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// The first character must be a letter, digit or underscore, followed by up to 127 more
        /// characters that may also include dots and hyphens, for 1 to 128 characters in all. For
        /// example, font.lpk passes, while .hidden and a/b fail.
        /// </summary>
        private static readonly Regex FileNamePattern = new Regex(@"\A[A-Za-z0-9_][A-Za-z0-9_.\-]{0,127}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// With the 100 ms sleep in AcquireLeaseFile, this allows roughly one hundred open attempts
        /// before giving up.
        /// </summary>
        private static readonly TimeSpan LeaseWait = TimeSpan.FromSeconds(10);

        internal CachePathPolicy(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("缓存根目录不得为空", "root");
            // Normalized to a full path with trailing separators trimmed, so a root of C:\cache\
            // and one of C:\cache give the same Root and the same object paths.
            Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        internal string Root { get; private set; }

        internal static string GetDefaultRoot()
        {
            return Update.VerifiedManifestFiles.ProductionDirectory("cache");
        }

        internal static bool IsSimpleFileName(string fileName)
        {
            // The ".." check also rejects names that the pattern alone would allow, such as a..b.
            return fileName != null && FileNamePattern.IsMatch(fileName) && fileName.IndexOf("..", StringComparison.Ordinal) < 0;
        }

        internal CacheObjectPaths Prepare(DownloadSpec spec)
        {
            if (spec == null) throw new ArgumentNullException("spec");
            if (spec.ExpectedSha256 == null || !ShaPattern.IsMatch(spec.ExpectedSha256)) throw new InvalidDataException("缓存对象 SHA-256 无效");
            if (!IsSimpleFileName(spec.FileName)) throw new InvalidDataException("缓存文件名无效");
            string objects = Path.Combine(Root, "objects");
            string directory = Path.Combine(objects, spec.ExpectedSha256);
            // The directory is created first, so the reparse checks below run on entries that
            // exist. Each check covers its own level and its parent, from Root down to the object
            // directory.
            Directory.CreateDirectory(directory);
            CacheFileSafety.EnsureNoReparse(Root);
            CacheFileSafety.EnsureNoReparse(objects);
            CacheFileSafety.EnsureNoReparse(directory);
            return new CacheObjectPaths
            {
                Root = Root,
                ObjectDirectory = directory,
                FinalPath = Path.Combine(directory, spec.FileName),
                CompletionPath = Path.Combine(directory, CompletionFileName),
                PartialPath = Path.Combine(directory, spec.FileName + ".partial"),
                ResumePath = Path.Combine(directory, "resume.v1"),
                ResumeV2Path = Path.Combine(directory, "resume.v2"),
                LeasePath = Path.Combine(directory, LeaseFileName)
            };
        }

        /// <summary>
        /// The returned IDisposable is the open lease FileStream; disposing it releases the object
        /// for the next holder.
        /// </summary>
        internal IDisposable AcquireLease(CacheObjectPaths objectPaths)
        {
            if (objectPaths == null) throw new ArgumentNullException("objectPaths");
            return AcquireLeaseFile(objectPaths.LeasePath);
        }

        /// <summary>
        /// Opens the lease file with no sharing; a second holder waits up to ten seconds and then
        /// fails with an IOException. The lease is never shared.
        /// </summary>
        internal static IDisposable AcquireLeaseFile(string leasePath)
        {
            // The deadline is measured in UTC, so a local clock change during the wait does not
            // stretch or shorten it.
            DateTime deadline = DateTime.UtcNow + LeaseWait;
            while (true)
            {
                try
                {
                    // FileShare.None makes a second open of the same lease file fail with an
                    // IOException while the first is held. Any IOException is retried in the same
                    // way, including a reparse refusal from OpenVerified, until the deadline
                    // passes.
                    return CacheFileSafety.OpenVerified(leasePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow >= deadline) throw new IOException("缓存对象正被另一个操作占用：" + leasePath);
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>
    /// File operations of the cache that refuse reparse points on the path and re-check the
    /// opened handle.
    /// </summary>
    internal static class CacheFileSafety
    {
        internal static void EnsureNoReparse(string path)
        {
            string full = Path.GetFullPath(path);
            // The path itself is checked only if it exists; the parent is checked too, so a link
            // one level up is also refused.
            if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("缓存路径不得是链接或重解析点：" + full);
            string parent = Path.GetDirectoryName(full);
            if (parent != null && Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("缓存目录不得是链接或重解析点：" + parent);
        }

        internal static FileStream OpenVerified(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        {
            // The path is checked before the open, and the opened handle is checked again by
            // NativeFileSafety.ValidateOpenFile.
            EnsureNoReparse(path);
            FileStream stream = new FileStream(path, mode, access, share, bufferSize, options);
            try
            {
                NativeFileSafety.ValidateOpenFile(stream, path, "缓存文件");
                return stream;
            }
            catch
            {
                // A handle that fails validation is disposed before the exception is rethrown, so
                // it does not keep holding its sharing lock.
                stream.Dispose();
                throw;
            }
        }

        internal static FileStream OpenPartialForWrite(string partialPath, long offset, int bufferSize)
        {
            FileStream stream = OpenVerified(partialPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, bufferSize, FileOptions.None);
            try
            {
                // A partial shorter than the resume offset is refused; a longer one is cut back.
                // For example, with 1000 bytes on disk and an offset of 800, the file is trimmed
                // to 800 bytes and writing continues at 800, while an offset of 1200 throws.
                if (stream.Length < offset) throw new IOException("partial 比续传位置短");
                stream.SetLength(offset);
                stream.Seek(offset, SeekOrigin.Begin);
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        internal static long GetVerifiedLength(string path)
        {
            EnsureNoReparse(path);
            if (Directory.Exists(path)) throw new IOException("缓存路径是目录：" + path);
            // A missing file makes FileInfo.Length throw FileNotFoundException; callers get no
            // zero length for an absent file.
            return new FileInfo(path).Length;
        }

        internal static void DeleteVerifiedIfExists(string path)
        {
            EnsureNoReparse(path);
            if (Directory.Exists(path)) throw new IOException("缓存路径是目录：" + path);
            if (File.Exists(path)) File.Delete(path);
        }

        internal static void TryDeleteVerifiedIfExists(string path)
        {
            // All exceptions are swallowed, so cleanup with this method never stops the caller;
            // the path may still exist afterwards.
            try { DeleteVerifiedIfExists(path); }
            catch (Exception) { }
        }

        internal static void MoveVerified(string source, string destination)
        {
            EnsureNoReparse(source);
            EnsureNoReparse(destination);
            // File.Move throws if the destination already exists, so an earlier final file must be
            // removed first.
            File.Move(source, destination);
        }
    }

    /// <summary>
    /// The second download host serves the same content-addressed path as the first.
    /// </summary>
    internal static class OracleMirrorUrlPolicy
    {
        internal const string MirrorHost = "mirror.fontmirror.example";

        internal static Uri CreateMirrorUri(DownloadSpec spec)
        {
            // The primary URL is validated first, so the mirror address is only ever built from an
            // accepted catalog URL; only the scheme and host change, and the path, which holds the
            // kind, hash and file name, is kept.
            Uri primary = HttpDownloadTransport.ValidateRuntimeUrl(spec.Url, spec.ComponentId, spec.FileName, spec.ExpectedSha256);
            return new Uri("https://" + MirrorHost + primary.AbsolutePath);
        }
    }

    /// <summary>
    /// HTTPS transport for the cache engine. Each operation starts on R2 (the mirror address)
    /// and may fall back once to Oracle (the catalog address) after an eligible failure.
    /// </summary>
    internal sealed class HttpDownloadTransport : IDownloadTransport, IDualSourceDownloadTransport
    {
        internal const string DownloadHost = "cdn.fontmirror.example";
        internal const string ManagerComponentId = "manager-exe-v1";
        internal const string VoiceComponentId = "voice-zh-cn";
        private const int ResponseTimeoutMilliseconds = 15000;
        private const int ReadTimeoutMilliseconds = 30000;
        private readonly object sync = new object();
        /// <summary>
        /// Guarded by sync; every read and write of current takes the lock, so the source check and
        /// the switch happen atomically.
        /// </summary>
        private DownloadSourceKind current = DownloadSourceKind.R2;

        internal HttpDownloadTransport()
        {
            SignedManifestHttpCore.EnableTls12();
        }

        public DownloadSourceKind CurrentSource { get { lock (sync) return current; } }

        public void ResetForOperation() { lock (sync) current = DownloadSourceKind.R2; }

        public bool TryActivateSecondary(DownloadTransportException failure)
        {
            lock (sync)
            {
                // The switch is refused for a null failure, a failure not flagged as eligible, or
                // when the source has already moved, so it happens at most once per operation
                // until ResetForOperation.
                if (failure == null || !failure.FallbackEligible || current != DownloadSourceKind.R2) return false;
                current = DownloadSourceKind.Oracle;
                return true;
            }
        }

        /// <summary>
        /// Accepts only https://cdn.fontmirror.example/lostark-manager/&lt;kind&gt;/&lt;SHA256&gt;/&lt;file&gt;
        /// for a known component, compared as the exact raw string, and returns the parsed Uri.
        /// </summary>
        internal static Uri ValidateRuntimeUrl(string url, string componentId, string fileName, string expectedSha256)
        {
            string kind;
            // Both font ids map to the font kind and must use the file name font.lpk; the voice
            // and manager ids accept any simple file name; any other id is refused.
            if (string.Equals(componentId, "font-zh-cn", StringComparison.Ordinal) || string.Equals(componentId, "font-zh-tw", StringComparison.Ordinal))
            {
                kind = "font/v2";
                if (!string.Equals(fileName, "font.lpk", StringComparison.Ordinal)) throw new InvalidDataException("字体下载文件名必须为 font.lpk");
            }
            else if (string.Equals(componentId, VoiceComponentId, StringComparison.Ordinal)) kind = "voice/v2";
            else if (string.Equals(componentId, ManagerComponentId, StringComparison.Ordinal)) kind = "manager/v1";
            else throw new InvalidDataException("未知的下载组件");
            if (!CachePathPolicy.IsSimpleFileName(fileName)) throw new InvalidDataException("下载文件名无效");
            if (!FontUpdate.FontUpdateIdentityPolicy.IsSha256(expectedSha256)) throw new InvalidDataException("下载对象 SHA-256 无效");
            string expected = "https://" + DownloadHost + "/lostark-manager/" + kind + "/" + expectedSha256 + "/" + fileName;
            Uri uri;
            // The comparison is ordinal on the raw string, so a change in case, an added query, a
            // trailing slash or percent-encoding all fail even when they would address the same
            // object. For the voice id with file v.zip, only
            // DownloadHost/lostark-manager/voice/v2/<hash>/v.zip over https passes.
            if (!string.Equals(url, expected, StringComparison.Ordinal) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
                throw new InvalidDataException("下载地址不是 SHA-256 内容寻址的不可变 URL");
            return uri;
        }

        internal static DownloadTransportException CreateReceiveFailure(DownloadSourceKind source, Exception inner)
        {
            // A failed body read is recorded with status 0 and a true flag, the same as the
            // connection-level failures in Translate.
            return new DownloadTransportException("下载正文接收失败：" + (inner == null ? string.Empty : inner.Message),
                source, DownloadFailureKind.ReceiveFailure, 0, true, inner);
        }

        public DownloadResponse Open(DownloadSpec spec, long resumeOffset, string ifRange, DownloadControl control)
        {
            // The source is read once under the lock, so a switch made at the same time by another
            // thread does not mix two sources in one request.
            DownloadSourceKind source = CurrentSource;
            Uri uri = source == DownloadSourceKind.R2
                ? OracleMirrorUrlPolicy.CreateMirrorUri(spec)
                : ValidateRuntimeUrl(spec.Url, spec.ComponentId, spec.FileName, spec.ExpectedSha256);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            // Redirects are not followed, and bodies are requested with identity encoding and no
            // decompression, so the received bytes are the stored object bytes and any status
            // other than 200 or 206 is refused below.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            request.Timeout = ResponseTimeoutMilliseconds;
            request.ReadWriteTimeout = ReadTimeoutMilliseconds;
            request.UserAgent = "BRIBETRO-LostArk-Manager/download-v1";
            // A range is requested only for a positive offset; If-Range is added only when a
            // validator is given.
            if (resumeOffset > 0)
            {
                request.AddRange(resumeOffset);
                if (!string.IsNullOrEmpty(ifRange)) request.Headers[HttpRequestHeader.IfRange] = ifRange;
            }
            // Gives the control the request's Abort method; the registration is disposed on every
            // failure path here, and otherwise is passed on with the response.
            IDisposable registration = control.RegisterAbort(request.Abort);
            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                int status = (int)response.StatusCode;
                if (status != 200 && status != 206)
                    throw new DownloadTransportException("下载服务器返回 HTTP " + status.ToString(), source, DownloadFailureKind.ProtocolFailure, status, false, null);
                // On success, the response, the registration and the body stream are passed to
                // DownloadResponse and are not disposed here.
                return new DownloadResponse(response, registration, response.GetResponseStream(), source);
            }
            catch (WebException exception)
            {
                if (response != null) response.Dispose();
                registration.Dispose();
                // ThrowIfInterrupted runs before Translate, so when the control reports an
                // interruption, that is what propagates instead of a translated transport failure.
                control.ThrowIfInterrupted();
                throw Translate(exception, source);
            }
            catch
            {
                if (response != null) response.Dispose();
                registration.Dispose();
                throw;
            }
        }

        private static DownloadTransportException Translate(WebException exception, DownloadSourceKind source)
        {
            // An HTTP error response is disposed once its status has been read. A 404 is not
            // flagged, 5xx statuses are flagged, and any other status is a protocol failure
            // without the flag.
            HttpWebResponse error = exception.Response as HttpWebResponse;
            if (error != null)
            {
                int status = (int)error.StatusCode;
                error.Dispose();
                if (status == 404) return new DownloadTransportException("下载对象不存在（HTTP 404）", source, DownloadFailureKind.NotFound, status, false, exception);
                if (status >= 500) return new DownloadTransportException("下载服务器暂时不可用（HTTP " + status.ToString() + "）", source, DownloadFailureKind.TemporaryHttp, status, true, exception);
                return new DownloadTransportException("下载服务器返回 HTTP " + status.ToString(), source, DownloadFailureKind.ProtocolFailure, status, false, exception);
            }
            // Without a response, the WebException status decides. Name resolution, connect,
            // timeout and TLS failures, together with the default case, are flagged; a server
            // protocol violation is not.
            switch (exception.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return new DownloadTransportException("无法解析下载服务器地址", source, DownloadFailureKind.NameResolution, 0, true, exception);
                case WebExceptionStatus.ConnectFailure:
                    return new DownloadTransportException("无法连接下载服务器", source, DownloadFailureKind.ConnectFailure, 0, true, exception);
                case WebExceptionStatus.Timeout:
                    return new DownloadTransportException("下载服务器响应超时", source, DownloadFailureKind.Timeout, 0, true, exception);
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.TrustFailure:
                    return new DownloadTransportException("下载服务器 TLS 校验失败", source, DownloadFailureKind.TlsFailure, 0, true, exception);
                case WebExceptionStatus.ServerProtocolViolation:
                    return new DownloadTransportException("下载服务器响应不合协议", source, DownloadFailureKind.ProtocolFailure, 0, false, exception);
                default:
                    return new DownloadTransportException("下载连接中断：" + exception.Status.ToString(), source, DownloadFailureKind.ReceiveFailure, 0, true, exception);
            }
        }
    }
}
