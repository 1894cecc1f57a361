/*
 * Checks a fetched manifest response before its body is read: status 200, a final URL equal to the
 * fixed stable URL, no content encoding, a JSON content type and a length within 32 KiB. It then
 * returns the body, read under the same limit. Each failure is thrown as
 * FontUpdateProtocolException through ProtocolError.
 */
using System;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal static class FontUpdateResponsePolicy
    {
        private const long MaximumManifestBytes = 32768L;

        internal static byte[] ReadValidated(
            FontUpdateManifestResponse response,
            System.Threading.CancellationToken cancellationToken)
        {
            if (response == null) {
                throw new ArgumentNullException("response");
            }
            if (response.StatusCode != 200) {
                throw new FontUpdateProtocolException("更新描述符必须返回 HTTP 200");
            }
            if (response.ResponseUri == null ||
                !string.Equals(
                    response.ResponseUri.OriginalString,
                    HttpFontUpdateManifestTransport.ExpectedUrl,
                    StringComparison.Ordinal)) {
                throw new FontUpdateProtocolException("更新描述符响应 URL 不是固定 stable 地址");
            }
            if (!string.IsNullOrEmpty(response.ContentEncoding)) {
                throw new FontUpdateProtocolException("更新描述符不接受内容压缩");
            }
            SignedManifestHttpCore.ValidateContentType(response.ContentType, ProtocolError);
            // A ContentLength of -1 means the header was absent and passes here. ReadBoundedBody
            // then enforces the 32768-byte cap while reading, and compares the bytes read only
            // against a declared length.
            if (response.ContentLength == 0L || response.ContentLength > MaximumManifestBytes) {
                throw new FontUpdateProtocolException("更新描述符 Content-Length 超出限制");
            }
            return SignedManifestHttpCore.ReadBoundedBody(
                response.Body,
                response.ContentLength,
                checked((int)MaximumManifestBytes),
                cancellationToken,
                ProtocolError);
        }

        private static Exception ProtocolError(string message)
        {
            return new FontUpdateProtocolException(message);
        }
    }
}
