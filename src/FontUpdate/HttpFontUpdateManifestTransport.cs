/*
 * Fetches the font update manifest from one built-in HTTPS URL and hands the live response to the
 * caller as a FontUpdateManifestResponse. The constructor checks the URL once against the host and
 * shape rules and adds TLS 1.2 to the process-wide protocol set. Each Fetch then builds a fresh
 * request with redirects disabled and rejects any response whose final URL differs from the
 * expected one.
 */
using System;
using System.Net;
using System.Threading;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal sealed class HttpFontUpdateManifestTransport : IFontUpdateManifestTransport
    {
        internal const int ConnectTimeoutMilliseconds = 5000;
        internal const int ReadTimeoutMilliseconds = 5000;
        internal const string ExpectedUrl = "https://updates.example/lostark-manager/font/update/v2/stable.json";
        internal const string ExpectedHost = "updates.example";

        private readonly Uri stableUri;

        internal HttpFontUpdateManifestTransport()
        {
            stableUri = ValidateStableManifestUrl(ExpectedUrl);
            SignedManifestHttpCore.EnableTls12();
        }

        public FontUpdateManifestResponse Fetch(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var request = SignedManifestHttpCore.CreateRequest(stableUri, "BRIBETRO-LostArk-Manager/font-update-v1");
            // Cancelling the token aborts the request. On success the registration moves into the
            // returned response; on each failure path it is disposed here.
            var registration = cancellationToken.Register(request.Abort);
            try {
                var response = (HttpWebResponse)request.GetResponse();
                if (response.ResponseUri == null ||
                    !string.Equals(response.ResponseUri.OriginalString, ExpectedUrl, StringComparison.Ordinal)) {
                    response.Dispose();
                    throw new FontUpdateProtocolException("更新描述符地址发生了重定向或规范化变化");
                }
                return new FontUpdateManifestResponse(response, registration);
            } catch (WebException exception) {
                registration.Dispose();
                // Turns cancellation, HTTP error statuses and network failures into
                // OperationCanceledException, FontUpdateProtocolException or IOException.
                throw SignedManifestHttpCore.TranslateWebException(
                    exception,
                    cancellationToken,
                    "字体更新描述符",
                    ProtocolError);
            } catch {
                registration.Dispose();
                throw;
            }
        }

        internal static Exception ProtocolError(string message, Exception inner)
        {
            return new FontUpdateProtocolException(message, inner);
        }

        internal static Uri ValidateStableManifestUrl(string raw)
        {
            return SignedManifestHttpCore.ValidateStableManifestUrl(raw, ExpectedUrl, ExpectedHost);
        }
    }
}
