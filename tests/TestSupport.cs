/*
 * Shared test helpers. TempDir gives throwaway folders with a minimal game layout. TestSigner
 * holds an RSA signer that builds signed manifest envelopes and computes SHA-256 hex digests.
 * There are two in-memory download transports: one honours Range resumes and can run an action
 * during the body, and the other serves whole objects by hash. Specs builds a font DownloadSpec
 * whose hash and URL agree with the given content.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.FontUpdate;

namespace Bribetro.LostArkManager.Tests
{
    /// <summary>A temporary folder removed at the end of a test.</summary>
    internal sealed class TempDir : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder per instance keeps tests that run in parallel apart.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "manager-tests-" + Guid.NewGuid().ToString("N"));
        internal TempDir() { Directory.CreateDirectory(Root); }
        internal string Path_(string relative) { return Path.Combine(Root, relative); }
        /// <summary>
        /// An IOException while deleting is ignored, so a leftover folder does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }

        /// <summary>A folder with the files discovery requires of a game folder.</summary>
        internal string MakeGame(string name)
        {
            string game = Path.Combine(Root, name);
            // The font starts as "original font", the text that the restore test expects back.
            Write(Path.Combine(game, "EFGame", "font.lpk"), "original font");
            Write(Path.Combine(game, "EFGame", "config.lpk"), "config");
            Write(Path.Combine(game, "Binaries", "Win64", "LOSTARK.exe"), "exe");
            Write(Path.Combine(game, "Binaries", "misc", "LOSTARK.ver"), "1");
            return game;
        }

        internal static void Write(string path, string text)
        {
            // Creates missing parent folders, so callers can write nested paths directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }

    /// <summary>A test-made RSA-3072 key that signs manifests in the signed-manifest envelope.</summary>
    internal static class TestSigner
    {
        internal const string KeyId = "test-key";
        /// <summary>
        /// Both key pairs are generated once per test run, so signatures differ between runs but
        /// stay consistent within one.
        /// </summary>
        private static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(3072);
        private static readonly RSACryptoServiceProvider Other = new RSACryptoServiceProvider(3072);

        /// <summary>
        /// Exports only the public part; reads and signing lock on Rsa, so parallel tests never use
        /// the shared provider at the same time.
        /// </summary>
        internal static byte[] Modulus { get { lock (Rsa) return Rsa.ExportParameters(false).Modulus; } }
        internal static byte[] Exponent { get { lock (Rsa) return Rsa.ExportParameters(false).Exponent; } }
        internal static FontUpdateRsaPublicKey FontKey() { return new FontUpdateRsaPublicKey(KeyId, Modulus, Exponent); }

        internal static byte[] Sign(string payloadJson, bool otherKey = false, string keyId = KeyId)
        {
            byte[] payload = Encoding.UTF8.GetBytes(payloadJson);
            byte[] signature;
            // The lock on Rsa also covers signing with Other.
            lock (Rsa) signature = (otherKey ? Other : Rsa).SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            // Envelope JSON holds the key id, the base64 payload and a base64 PKCS#1 v1.5 SHA-256
            // signature; keyId is inserted without escaping.
            return Encoding.UTF8.GetBytes("{\"keyId\":\"" + keyId + "\",\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
        }

        internal static string Sha(byte[] bytes)
        {
            // Uppercase hex without dashes: for example, bytes 0x2A and 0xE5 give "2A-E5" and then
            // "2AE5".
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
        }
    }

    /// <summary>
    /// Serves objects from memory like the download hosts: Range with a strong ETag, and faults a
    /// test asks for.
    /// </summary>
    internal sealed class FakeDownloadTransport : IDownloadTransport
    {
        internal byte[] Content;
        internal string ETag = "\"v1\"";
        internal bool IgnoreRange;
        /// <summary>
        /// Optional hook called with the control and the absolute byte position after each read.
        /// </summary>
        internal Action<DownloadControl, long> DuringBody;
        internal DownloadSourceKind Source = DownloadSourceKind.R2;
        /// <summary>
        /// Count of opens, with the offset and If-Range of the last one, for tests to check resume
        /// behaviour.
        /// </summary>
        internal int Opens;
        internal long LastOffset;
        internal string LastIfRange;

        public DownloadResponse Open(DownloadSpec spec, long resumeOffset, string ifRange, DownloadControl control)
        {
            Opens++;
            LastOffset = resumeOffset;
            LastIfRange = ifRange;
            // Resumes only for an offset above zero, when Range is not ignored and If-Range equals
            // the current ETag; otherwise it sends the whole object with status 200.
            if (resumeOffset > 0 && !IgnoreRange && ifRange == ETag)
            {
                byte[] rest = new byte[Content.Length - resumeOffset];
                Array.Copy(Content, resumeOffset, rest, 0, rest.Length);
                // Example: resuming 10 bytes at offset 4 gives a 6-byte body and the header "bytes
                // 4-9/10".
                return new DownloadResponse(206, rest.Length, "bytes " + resumeOffset + "-" + (Content.Length - 1) + "/" + Content.Length, "", ETag, null, Body(rest, control, resumeOffset), Source);
            }
            return new DownloadResponse(200, Content.Length, "", "", ETag, null, Body(Content, control, 0), Source);
        }

        private Stream Body(byte[] bytes, DownloadControl control, long offset)
        {
            // Adding offset to the stream position makes the hook see absolute positions even in a
            // resumed body.
            return DuringBody == null ? (Stream)new MemoryStream(bytes) : new HookStream(bytes, delegate (long read) { DuringBody(control, offset + read); });
        }

        /// <summary>Hands out a few bytes per read and reports how far it got.</summary>
        private sealed class HookStream : MemoryStream
        {
            private readonly Action<long> after;
            internal HookStream(byte[] bytes, Action<long> afterRead) : base(bytes) { after = afterRead; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                // At most 4 bytes per read, so the hook runs many times within one body.
                int read = base.Read(buffer, offset, Math.Min(count, 4));
                if (read > 0) after(Position);
                return read;
            }
        }
    }

    /// <summary>Serves whole objects by their SHA-256, like the content-addressed download hosts.</summary>
    internal sealed class MapTransport : IDownloadTransport
    {
        private readonly System.Collections.Generic.Dictionary<string, byte[]> served;
        internal MapTransport(System.Collections.Generic.Dictionary<string, byte[]> value) { served = value; }
        public DownloadResponse Open(DownloadSpec spec, long resumeOffset, string ifRange, DownloadControl control)
        {
            // An unserved hash throws KeyNotFoundException; the resume offset is ignored and the
            // whole object is returned.
            byte[] bytes = served[spec.ExpectedSha256];
            return new DownloadResponse(200, bytes.Length, "", "", "\"x\"", null, new MemoryStream(bytes));
        }
    }

    internal static class Specs
    {
        internal static DownloadSpec Font(byte[] content)
        {
            // Hash and URL segment come from the same content, so the spec matches what a
            // transport serves for it.
            string sha = TestSigner.Sha(content);
            return new DownloadSpec
            {
                ComponentId = "font-zh-cn", Label = "font", FileName = "font.lpk", ExpectedBytes = content.Length, ExpectedSha256 = sha,
                Url = "https://cdn.fontmirror.example/lostark-manager/font/v2/" + sha + "/font.lpk"
            };
        }
    }
}
