/*
 * Shared HTTP steps for fetching a signed update manifest. They validate the built-in URL, build a
 * GET request that does not follow redirects, decompress or use the cache, check the Content-Type,
 * read the body under a byte limit, and turn a WebException into caller-specific errors. Callers
 * pass factories that wrap messages in their own exception type, so the same checks throw whatever
 * type each caller chooses.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading;

namespace Bribetro.LostArkManager.Update
{
    internal static class SignedManifestHttpCore
    {
        internal const int ConnectTimeoutMilliseconds = 5000;
        internal const int ReadTimeoutMilliseconds = 5000;
        private const int ReadBufferBytes = 8192;

        internal static Uri ValidateStableManifestUrl(string raw, string expectedUrl, string expectedHost)
        {
            // The exact ordinal string match comes first. The parsed-URI checks then also require
            // https, the given host, the default port, and no user info, query or fragment.
            if (!string.Equals(raw, expectedUrl, StringComparison.Ordinal)) {
                throw new InvalidDataException("更新描述符 URL 必须精确等于内置 stable 地址");
            }
            Uri uri;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
                !string.Equals(uri.Host, expectedHost, StringComparison.Ordinal) || !uri.IsDefaultPort ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment)) {
                throw new InvalidDataException("更新描述符 URL 超出 HTTPS/host/port 白名单");
            }
            return uri;
        }

        internal static HttpWebRequest CreateRequest(Uri uri, string userAgent)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            // Timeout bounds the wait for the response and ReadWriteTimeout bounds each later read
            // of the body stream. With keep-alive and pipelining off, the connection is not kept
            // for reuse.
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
            request.Timeout = ConnectTimeoutMilliseconds;
            request.ReadWriteTimeout = ReadTimeoutMilliseconds;
            request.KeepAlive = false;
            request.Pipelined = false;
            request.UserAgent = userAgent;
            request.Accept = "application/json";
            // identity here and DecompressionMethods.None above keep the body exactly as sent,
            // matching the caller's check for an empty Content-Encoding.
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            return request;
        }

        internal static void EnableTls12()
        {
            // ORs TLS 1.2 into the process-wide setting and keeps the protocols already enabled.
            ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
        }

        internal static void ValidateContentType(string value, Func<string, Exception> error)
        {
            if (string.IsNullOrWhiteSpace(value)) {
                throw error.Invoke("更新描述符缺少 application/json Content-Type");
            }
            // Allows application/json alone or followed by exactly one charset=utf-8 parameter,
            // both compared case-insensitively. "application/json; charset=UTF-8" passes, while a
            // third part or another charset is refused.
            var parts = value.Split(';');
            if (!string.Equals(parts[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase)) {
                throw error.Invoke("更新描述符 Content-Type 必须为 application/json");
            }
            if (parts.Length > 2 ||
                (parts.Length == 2 && !string.Equals(parts[1].Trim(), "charset=utf-8", StringComparison.OrdinalIgnoreCase))) {
                throw error.Invoke("更新描述符 Content-Type 只允许 charset=utf-8");
            }
        }

        internal static byte[] ReadBoundedBody(
            Stream body,
            long declaredContentLength,
            int maximumBytes,
            CancellationToken cancellationToken,
            Func<string, Exception> error)
        {
            if (body == null) {
                throw error.Invoke("更新描述符没有正文流");
            }
            using (var output = new MemoryStream()) {
                var buffer = new byte[ReadBufferBytes];
                while (true) {
                    cancellationToken.ThrowIfCancellationRequested();
                    var read = body.Read(buffer, 0, buffer.Length);
                    if (read <= 0) {
                        break;
                    }
                    // The running total is checked before each write. With a 32768-byte limit, a
                    // 32000-byte body followed by a 1000-byte read is refused without storing the
                    // extra bytes.
                    if (checked(output.Length + read) > maximumBytes) {
                        throw error.Invoke("更新描述符正文超出大小限制");
                    }
                    output.Write(buffer, 0, read);
                }
                var result = output.ToArray();
                if (result.Length == 0) {
                    throw error.Invoke("更新描述符正文为空");
                }
                // A negative declared length means none was given and skips this comparison.
                if (declaredContentLength >= 0 && declaredContentLength != result.LongLength) {
                    throw error.Invoke("更新描述符 Content-Length 与实际正文不一致");
                }
                return result;
            }
        }

        internal static Exception TranslateWebException(
            WebException exception,
            CancellationToken cancellationToken,
            string subject,
            Func<string, Exception, Exception> error)
        {
            // Aborting the request on cancellation shows up as a WebException, so the token is
            // checked first and such failures become OperationCanceledException.
            if (cancellationToken.IsCancellationRequested) {
                return new OperationCanceledException(cancellationToken);
            }
            var response = exception.Response as HttpWebResponse;
            if (response != null) {
                var statusCode = (int)response.StatusCode;
                // The error response is disposed here because only its status code is kept.
                response.Dispose();
                return error.Invoke("更新描述符服务器返回 HTTP " + statusCode.ToString(), exception);
            }
            return new IOException("无法获取" + subject + "：" + exception.Status.ToString(), exception);
        }
    }
}
