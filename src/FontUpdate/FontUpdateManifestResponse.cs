/*
 * Holds the status, headers, final URL and body stream of a manifest fetch, and owns the resources
 * behind them until disposed. One constructor takes plain values and a stream, with no HTTP
 * response or cancellation registration to release. The other reads those values from an
 * HttpWebResponse and takes over the registration that aborts the request on cancellation.
 */
using System;
using System.IO;
using System.Net;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal sealed class FontUpdateManifestResponse : IDisposable
    {
        private readonly HttpWebResponse httpResponse;
        private readonly IDisposable cancellationRegistration;
        private bool disposed;

        internal FontUpdateManifestResponse(
            int statusCode,
            long contentLength,
            string contentType,
            string contentEncoding,
            Uri responseUri,
            Stream body)
        {
            StatusCode = statusCode;
            ContentLength = contentLength;
            ContentType = contentType ?? string.Empty;
            ContentEncoding = contentEncoding ?? string.Empty;
            ResponseUri = responseUri;
            Body = body;
        }

        /// <summary>
        /// Takes ownership of both arguments: once construction succeeds, Dispose releases them,
        /// not the caller.
        /// </summary>
        internal FontUpdateManifestResponse(HttpWebResponse response, IDisposable registration)
        {
            httpResponse = response;
            cancellationRegistration = registration;
            StatusCode = (int)response.StatusCode;
            ContentLength = response.ContentLength;
            ContentType = response.ContentType ?? string.Empty;
            ContentEncoding = response.ContentEncoding ?? string.Empty;
            ResponseUri = response.ResponseUri;
            Body = response.GetResponseStream();
            if (Body == null) {
                throw new FontUpdateProtocolException("更新描述符响应没有正文");
            }
        }

        internal int StatusCode { get; private set; }

        internal long ContentLength { get; private set; }

        internal string ContentType { get; private set; }

        internal string ContentEncoding { get; private set; }

        internal Uri ResponseUri { get; private set; }

        internal Stream Body { get; private set; }

        public void Dispose()
        {
            // Calls after the first do nothing.
            if (disposed) {
                return;
            }
            disposed = true;
            // Releases the body, then the response, then the registration. Nested finally blocks
            // make sure the later ones are still disposed when disposing an earlier one throws.
            try {
                if (Body != null) {
                    Body.Dispose();
                }
            } finally {
                try {
                    if (httpResponse != null) {
                        httpResponse.Dispose();
                    }
                } finally {
                    if (cancellationRegistration != null) {
                        cancellationRegistration.Dispose();
                    }
                }
            }
        }
    }
}
