using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.Update
{
    /// <summary>
    /// The envelope shared by the signed font, voice and manager manifests: UTF-8 JSON
    /// {"keyId", "payload": base64 payload bytes, "signature": base64 RSASSA-PKCS1-v1_5/SHA-256
    /// over the payload bytes}. Every refusal is an InvalidDataException.
    /// </summary>
    internal static class SignedManifestEnvelope
    {
        internal const int MaximumEnvelopeBytes = 1024 * 1024;

        /// <summary>
        /// Checks the key id and the signature with the given RSA key and returns the payload's
        /// parsed JSON object; payloadSha256 is the uppercase SHA-256 of the payload bytes.
        /// </summary>
        internal static Dictionary<string, object> Open(byte[] envelope, string keyId, byte[] modulus, byte[] exponent, out string payloadSha256)
        {
            Dictionary<string, object> root = JsonFields.Object(StrictJsonParser.ParseUtf8(envelope, MaximumEnvelopeBytes), "$", new[] { "keyId", "payload", "signature" });
            if (!string.Equals(JsonFields.String(root, "keyId", "$"), keyId, StringComparison.Ordinal)) JsonFields.Fail("$.keyId", "签名密钥 id 不受信任");
            byte[] payload = Base64(root, "payload");
            byte[] signature = Base64(root, "signature");
            bool valid;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
                    valid = rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch (CryptographicException exception)
            {
                throw new InvalidDataException("签名无法校验：" + exception.Message, exception);
            }
            if (!valid) JsonFields.Fail("$.signature", "签名无效");
            using (SHA256 sha = SHA256.Create())
            {
                payloadSha256 = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", string.Empty);
            }
            return JsonFields.Object(StrictJsonParser.ParseUtf8(payload, MaximumEnvelopeBytes), "$payload", null);
        }

        private static byte[] Base64(Dictionary<string, object> root, string key)
        {
            try { return Convert.FromBase64String(JsonFields.String(root, key, "$")); }
            catch (FormatException exception) { throw new InvalidDataException("$." + key + "：不是 base64", exception); }
        }
    }
}
