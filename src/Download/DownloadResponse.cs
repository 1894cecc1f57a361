/*
 * Holds the status, selected headers, body stream and source of one download response, built
 * either from explicit values or from an HttpWebResponse. Dispose releases the body, then the web
 * response, then the abort registration.
 */
using System;
using System.IO;
using System.Net;

namespace Bribetro.LostArkManager.Download {
/// One parsed HTTP response.
internal sealed class DownloadResponse : IDisposable {
    private readonly HttpWebResponse httpResponse;
    private readonly IDisposable abortRegistration;
    private bool disposed;
    internal readonly int StatusCode;
    internal readonly long ContentLength;
    internal readonly string ContentRange;
    internal readonly string ContentEncoding;
    internal readonly string ETag;
    internal readonly Uri ResponseUri;
    internal readonly Stream Body;
    internal readonly DownloadSourceKind Source;
    /// <summary>
    /// Without a source argument, the response is attributed to R2.
    /// </summary>
    internal DownloadResponse(int statusCode, long contentLength, string contentRange, string contentEncoding, string etag, Uri responseUri, Stream body) : this(statusCode, contentLength, contentRange, contentEncoding, etag, responseUri, body, DownloadSourceKind.R2) { }
    /// <summary>
    /// Leaves httpResponse and abortRegistration null, so Dispose releases only the body.
    /// </summary>
    internal DownloadResponse(int statusCode, long contentLength, string contentRange, string contentEncoding, string etag, Uri responseUri, Stream body, DownloadSourceKind source) {
        StatusCode = statusCode;
        ContentLength = contentLength;
        ContentRange = contentRange;
        ContentEncoding = contentEncoding;
        ETag = etag;
        ResponseUri = responseUri;
        Body = body;
        Source = source;
    }
    internal DownloadResponse(HttpWebResponse response, IDisposable registration, Stream body, DownloadSourceKind source) {
        httpResponse = response;
        abortRegistration = registration;
        StatusCode = (int)response.StatusCode;
        // HttpWebResponse reports -1 here when the length header is absent.
        ContentLength = response.ContentLength;
        // Missing headers become empty strings, so callers never see null for these fields.
        ContentRange = response.Headers[HttpResponseHeader.ContentRange] ?? String.Empty;
        ContentEncoding = response.ContentEncoding ?? String.Empty;
        ETag = response.Headers[HttpResponseHeader.ETag] ?? String.Empty;
        ResponseUri = response.ResponseUri;
        Body = body;
        Source = source;
        // When this throws, no instance is returned, so the response, registration and body are
        // not disposed here.
        if (Body == null) throw new DownloadProtocolException("下载响应没有正文流", StatusCode, null);
    }
    /// <summary>
    /// A second call does nothing; the nested finally blocks still release later resources if an
    /// earlier Dispose throws.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        try { if (Body != null) Body.Dispose(); } finally { try { if (httpResponse != null) httpResponse.Dispose(); } finally { if (abortRegistration != null) abortRegistration.Dispose(); } }
    }
}
}
