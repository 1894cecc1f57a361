/*
 * Fetches a signed manifest's raw envelope bytes from one fixed address and keeps the last
 * verified copy on disk; signatures are checked elsewhere. A SignedManifestHttpTransport validates
 * its URL when built and hands it, with its user agent, to SignedManifestFetch.Fetch. Fetch
 * accepts only an unredirected, uncompressed HTTP 200 JSON response of at most 1 MiB, and raises
 * its own refusals as IOException. VerifiedManifestFiles stores the envelope and, beside it, the
 * highest ordinal saved. A missing or unparsable ordinal reads as 0, and saving never lowers the
 * stored ordinal.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Bribetro.LostArkManager.Update
{
    /// <summary>
    /// GET of a signed manifest from its one fixed address: HTTP 200 only, no redirect, no
    /// compression, application/json, bounded body. Failures are IOException or WebException.
    /// </summary>
    internal static class SignedManifestFetch
    {
        internal const int MaximumManifestBytes = 1024 * 1024;

        internal static byte[] Fetch(Uri uri, string expectedUrl, string userAgent, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SignedManifestHttpCore.EnableTls12();
            HttpWebRequest request = SignedManifestHttpCore.CreateRequest(uri, userAgent);
            // An already cancelled token fails before any request is built. Cancelling later
            // aborts the request, which stops a pending GetResponse or body read, and the using
            // block ends the registration when Fetch returns.
            using (cancellationToken.Register(request.Abort))
            {
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        if ((int)response.StatusCode != 200) throw new IOException("更新描述符必须返回 HTTP 200");
                        // The final response address must equal the expected string exactly under
                        // ordinal comparison, so a followed redirect or a rewritten form of the
                        // URL is refused.
                        if (response.ResponseUri == null || !string.Equals(response.ResponseUri.OriginalString, expectedUrl, StringComparison.Ordinal))
                            throw new IOException("更新描述符地址发生了重定向或规范化变化");
                        if (!string.IsNullOrEmpty(response.ContentEncoding)) throw new IOException("更新描述符不接受内容压缩");
                        SignedManifestHttpCore.ValidateContentType(response.ContentType, Error);
                        // A length of -1, sent when the response has no Content-Length, passes
                        // this test. The maximum is then handed to ReadBoundedBody as the limit
                        // for the body.
                        if (response.ContentLength == 0L || response.ContentLength > MaximumManifestBytes) throw new IOException("更新描述符 Content-Length 超出限制");
                        using (Stream body = response.GetResponseStream())
                        {
                            return SignedManifestHttpCore.ReadBoundedBody(body, response.ContentLength, MaximumManifestBytes, cancellationToken, Error);
                        }
                    }
                }
                catch (WebException exception)
                {
                    throw SignedManifestHttpCore.TranslateWebException(exception, cancellationToken, "更新描述符", delegate (string message, Exception inner) { return new IOException(message, inner); });
                }
            }
        }

        /// <summary>
        /// Lets the shared validators raise their refusals as IOException, the type that callers of
        /// Fetch catch.
        /// </summary>
        private static Exception Error(string message) { return new IOException(message); }
    }

    /// <summary>A transport that fetches one signed manifest from its fixed updates.example address.</summary>
    internal abstract class SignedManifestHttpTransport
    {
        internal const string ExpectedHost = "updates.example";
        private readonly string expectedUrl;
        private readonly string userAgent;
        private readonly Uri stableUri;

        protected SignedManifestHttpTransport(string expectedUrlValue, string userAgentValue)
        {
            expectedUrl = expectedUrlValue;
            userAgent = userAgentValue;
            // The URL is validated once, at construction, against itself and the expected host;
            // Fetch reuses the resulting Uri.
            stableUri = SignedManifestHttpCore.ValidateStableManifestUrl(expectedUrl, expectedUrl, ExpectedHost);
        }

        /// <summary>
        /// This method is public because a subclass implements IManagerManifestV1Transport with it,
        /// and an implicit interface implementation must be public.
        /// </summary>
        public byte[] Fetch(CancellationToken cancellationToken)
        {
            return SignedManifestFetch.Fetch(stableUri, expectedUrl, userAgent, cancellationToken);
        }
    }

    /// <summary>
    /// The on-disk copy of the last verified manifest envelope and the highest ordinal seen. The
    /// caller verifies what it reads back; save failures only lose the cache.
    /// </summary>
    internal sealed class VerifiedManifestFiles
    {
        private readonly string manifestPath;
        private readonly string highestPath;

        internal VerifiedManifestFiles(string directory, string manifestFileName)
        {
            // GetFullPath fixes the directory once, so a later change of the process's current
            // directory does not move either file.
            string root = Path.GetFullPath(directory);
            manifestPath = Path.Combine(root, manifestFileName);
            // The ordinal file name is fixed, so stores built on the same directory share one
            // highest ordinal.
            highestPath = Path.Combine(root, "highest-ordinal.v1");
        }

        /// <summary>A folder under LocalApplicationData\BRIBETRO\LostArkManager.</summary>
        internal static string ProductionDirectory(string name)
        {
            return Path.Combine(Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIBETRO"), "LostArkManager"), name);
        }

        internal long HighestSeenOrdinal
        {
            get
            {
                try
                {
                    long value;
                    // Surrounding whitespace is trimmed first, then NumberStyles.None accepts
                    // digits only. 00123 parses, while -5, +5 or 1,000 reads as 0, as do a missing
                    // file and IO or access errors.
                    return File.Exists(highestPath) && long.TryParse(File.ReadAllText(highestPath, System.Text.Encoding.ASCII).Trim(),
                        System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0L;
                }
                catch (IOException) { return 0L; }
                catch (UnauthorizedAccessException) { return 0L; }
            }
        }

        internal void Save(byte[] payload, long ordinal)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(manifestPath));
                SelfUpdateAtomicFile.WriteBytes(manifestPath, payload);
                // The stored ordinal only rises. It is written after the manifest, and both writes
                // go through the atomic file helper.
                if (ordinal > HighestSeenOrdinal)
                    SelfUpdateAtomicFile.WriteBytes(highestPath, System.Text.Encoding.ASCII.GetBytes(ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Null when no copy is kept.</summary>
        internal byte[] Read()
        {
            // No exceptions are caught here; Check turns IO and access errors into a
            // cache-rejected reason.
            return File.Exists(manifestPath) ? File.ReadAllBytes(manifestPath) : null;
        }
    }
}
