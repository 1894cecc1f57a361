using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.Update;

namespace Bribetro.LostArkManager.FontUpdate
{
    /// <summary>
    /// The public half of the update-server stand-in's RSA-3072 signing key (stubs/update-server).
    /// A release build takes the maker's key here instead.
    /// </summary>
    internal static class FontUpdateTrustAnchorV1
    {
        /// <summary>
        /// The key id travels with the modulus and exponent into the envelope check.
        /// </summary>
        internal const string KeyId = "bribetro-update-standin-2026";
        internal const string ModulusBase64 =
            "4MkADkiV9XgPebqBTesB2vn/I6zvSG1s+cgPR4eKvql2Z4lNKquWIrVBr3/SvQ2fvYCQxWPNjQE+xs+E03yaHEflFFjbq5omvU9UxipMCQYXmtge34ETaEw4CqA//pmaZtfdnbvDyVwmxguS9eXsLlxDQt/dQE2tcSfKm1/H6P/LVcJiB7Da093lVS44hl4Zi7R9RajEHryLkpXkGElbcre8vQLPzFc2mGMeBhg4JpkIfmfU3BWjwuG9emVHl4zkpeNfh6u0pmkoKjSneoqyYKfMXu3MaNZ3nzM+LVg262TiyN5t269Ju9mrDznmXC07lqLkk6kG1SnOv7GBYx9sXv8Rrj8FeBT8bIrcQ5DiIr46zGULFkiyOMP2IQirxMo/k8MZIZEM7xisnCA7tiznbOkIjNz0Bm0T/IHD/r61V/ZXSN6fG3Tnwu8RJlq+aM2hlynzM6aNwd8XpcrRq8gJAlmBZ/1lYXEn06XrdRCRiWKVvzqk7JCfGwNMMWy324kB";
        internal static readonly byte[] Exponent = { 0x01, 0x00, 0x01 };

        internal static FontUpdateRsaPublicKey CreatePublicKey()
        {
            // Decodes the modulus on every call; a malformed constant surfaces as FormatException
            // here.
            return new FontUpdateRsaPublicKey(KeyId, Convert.FromBase64String(ModulusBase64), Exponent);
        }
    }

    /// <summary>
    /// Verifies the signed font update manifest: the envelope and signature, then a payload of
    /// schemaVersion 2 with ordinal, issuedAtUtc, components and history.
    /// </summary>
    internal static class SignedFontUpdateManifestVerifier
    {
        private static readonly string[] PayloadKeys = { "schemaVersion", "ordinal", "issuedAtUtc", "components", "history" };
        private static readonly string[] ComponentKeys = { "id", "locale", "version", "bytes", "sha256", "url" };

        /// <summary>
        /// Order: envelope and signature, then schema, ordinal format, ordinal/date agreement,
        /// rollback, components, history.
        /// </summary>
        internal static FontUpdateManifest Verify(byte[] payload, FontUpdateRsaPublicKey publicKey, DateTimeOffset nowUtc, long highestSeenOrdinal)
        {
            if (publicKey == null) throw new ArgumentNullException("publicKey");
            string payloadSha256;
            // The signature is checked in Open before any payload field is read, and Open also
            // yields the payload's SHA-256, which the manifest carries forward.
            Dictionary<string, object> root = JsonFields.Object(
                SignedManifestEnvelope.Open(payload, publicKey.KeyId, publicKey.Modulus, publicKey.Exponent, out payloadSha256), "$payload", PayloadKeys);
            if (JsonFields.Integer(root, "schemaVersion", "$payload") != 2) JsonFields.Fail("$payload.schemaVersion", "只支持 schemaVersion 2");
            long ordinal = JsonFields.Integer(root, "ordinal", "$payload");
            FontUpdateOrdinalPolicy.Validate(ordinal, "$payload.ordinal");
            DateTimeOffset issuedAtUtc = JsonFields.UtcTime(root, "issuedAtUtc", "$payload");
            FontUpdateOrdinalPolicy.RequireDateAgreement(ordinal, issuedAtUtc, "$payload.ordinal");
            // Only an ordinal strictly below the highest seen is refused as a rollback, so the
            // same manifest fetched again still passes.
            if (ordinal < highestSeenOrdinal) JsonFields.Fail("$payload.ordinal", "低于已见过的最高 ordinal，拒绝回滚");

            // Ordinal comparer: ids that differ only in case count as different components.
            Dictionary<string, FontUpdateComponentSnapshot> components = new Dictionary<string, FontUpdateComponentSnapshot>(StringComparer.Ordinal);
            List<object> list = JsonFields.Array(root, "components", "$payload");
            // An empty components list is refused, but an empty history array is accepted.
            if (list.Count == 0) JsonFields.Fail("$payload.components", "不得为空");
            for (int index = 0; index < list.Count; index++)
            {
                // Builds an error path such as "$payload.components[2]", with invariant digits.
                string path = "$payload.components[" + index.ToString(CultureInfo.InvariantCulture) + "]";
                Dictionary<string, object> item = JsonFields.Object(list[index], path, ComponentKeys);
                FontUpdateComponentSnapshot snapshot = FontUpdateIdentityPolicy.ValidateComponent(
                    JsonFields.String(item, "id", path), JsonFields.String(item, "locale", path), JsonFields.String(item, "version", path),
                    JsonFields.Integer(item, "bytes", path), JsonFields.String(item, "sha256", path), JsonFields.String(item, "url", path),
                    FontUpdateSourceKind.SignedRemote, path);
                // Duplicates are checked on the id returned by validation, and before Add, so a
                // repeat gets a path-tagged error instead of the dictionary's ArgumentException.
                if (components.ContainsKey(snapshot.Id)) JsonFields.Fail(path + ".id", "组件重复");
                components.Add(snapshot.Id, snapshot);
            }
            List<object> historyValues = JsonFields.Array(root, "history", "$payload");
            string[] history = new string[historyValues.Count];
            for (int index = 0; index < history.Length; index++)
            {
                // A non-string entry, such as a number, object or JSON null, becomes null here and
                // is refused.
                history[index] = historyValues[index] as string;
                if (history[index] == null) JsonFields.Fail("$payload.history", "必须是字符串数组");
            }
            return new FontUpdateManifest(ordinal, issuedAtUtc, payloadSha256, components, history);
        }
    }

    /// <summary>
    /// Null hash becomes empty; Installed may be null. IgnoredCorruptState marks a zeroed state
    /// substituted for an unreadable file.
    /// </summary>
    internal sealed class FontUpdateClientState
    {
        internal FontUpdateClientState(long highestSeenOrdinal, string highestSeenPayloadSha256, bool ignoredCorruptState, InstalledFontUpdateSnapshot installed)
        {
            HighestSeenOrdinal = highestSeenOrdinal;
            HighestSeenPayloadSha256 = highestSeenPayloadSha256 ?? string.Empty;
            IgnoredCorruptState = ignoredCorruptState;
            Installed = installed;
        }
        internal long HighestSeenOrdinal { get; private set; }
        internal string HighestSeenPayloadSha256 { get; private set; }
        internal bool IgnoredCorruptState { get; private set; }
        internal InstalledFontUpdateSnapshot Installed { get; private set; }
    }

    /// <summary>
    /// The font update state in one small strict line file, written atomically. A damaged file is
    /// reported through IgnoredCorruptState, never thrown.
    /// </summary>
    internal sealed class FileFontUpdateStateStore : IFontUpdateStateStore
    {
        private const string Magic = "BRIBETRO-FONT-UPDATE-STATE-V1";
        private const int MaximumBytes = 4096;
        /// <summary>
        /// Serializes load-modify-write within this instance only.
        /// </summary>
        private readonly object sync = new object();
        private readonly string path;

        internal FileFontUpdateStateStore(string statePath)
        {
            if (string.IsNullOrWhiteSpace(statePath)) throw new ArgumentException("状态文件路径不得为空", "statePath");
            path = Path.GetFullPath(statePath);
        }

        internal static FileFontUpdateStateStore CreateProduction()
        {
            return new FileFontUpdateStateStore(Update.VerifiedManifestFiles.ProductionDirectory("font-update-state.v1"));
        }

        public FontUpdateClientState Load()
        {
            lock (sync)
            {
                try { return Read(); }
                catch (Exception exception)
                {
                    // Only read, decode and parse failures become the corrupt flag; any other
                    // exception propagates.
                    if (!(exception is IOException || exception is InvalidDataException || exception is UnauthorizedAccessException || exception is DecoderFallbackException || exception is FormatException)) throw;
                    return new FontUpdateClientState(0L, string.Empty, true, null);
                }
            }
        }

        public bool RecordSeen(long ordinal, string manifestPayloadSha256)
        {
            FontUpdateHashPolicy.ValidateSha256(manifestPayloadSha256, "$state.payloadSha256");
            lock (sync)
            {
                // Monitor locks are reentrant, so Load can take the same lock again here.
                FontUpdateClientState current = Load();
                // A corrupt file is replaced by a fresh state, dropping its installed record, so
                // the next write is well formed.
                if (current.IgnoredCorruptState) current = new FontUpdateClientState(0L, string.Empty, false, null);
                // A lower ordinal is ignored yet reported as success; an equal ordinal rewrites
                // the stored hash.
                if (ordinal < current.HighestSeenOrdinal) return true;
                return Write(new FontUpdateClientState(ordinal, manifestPayloadSha256, false, current.Installed));
            }
        }

        public bool RecordInstalled(FontUpdateDownloadSelection selection)
        {
            if (selection == null) throw new ArgumentNullException("selection");
            lock (sync)
            {
                FontUpdateClientState current = Load();
                // Unlike RecordSeen, this refuses to overwrite a corrupt file and returns false.
                if (current.IgnoredCorruptState) return false;
                return Write(new FontUpdateClientState(current.HighestSeenOrdinal, current.HighestSeenPayloadSha256, false,
                    new InstalledFontUpdateSnapshot(selection.ComponentId, selection.Locale, selection.Version, selection.Sha256,
                        selection.Ordinal, selection.ManifestPayloadSha256, selection.Source)));
            }
        }

        private FontUpdateClientState Read()
        {
            // A missing file is a first run, not corruption.
            if (!File.Exists(path)) return new FontUpdateClientState(0L, string.Empty, false, null);
            if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("状态文件过大");
            // The throwing decoder turns invalid UTF-8 into DecoderFallbackException, which Load
            // treats as corruption.
            string[] lines = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)).Split('\n');
            // Write ends every line with "\n", so a good file splits into five parts with an empty
            // last one; CRLF or a missing final newline fails here.
            if (lines.Length != 5 || lines[0] != Magic || lines[4].Length != 0) throw new InvalidDataException("状态文件结构无效");
            // NumberStyles.None allows digits only, so "-1" or " 7" throws FormatException.
            long ordinal = long.Parse(Field(lines[1], "HIGHESTORDINAL="), NumberStyles.None, CultureInfo.InvariantCulture);
            string sha = Field(lines[2], "HIGHESTPAYLOADSHA256=");
            // Ordinal 0 with an empty hash is the never-seen state and skips validation; any other
            // pairing must pass both checks.
            if (ordinal != 0L || sha.Length != 0)
            {
                FontUpdateOrdinalPolicy.Validate(ordinal, "$state.ordinal");
                FontUpdateHashPolicy.ValidateSha256(sha, "$state.payloadSha256");
            }
            string installed = Field(lines[3], "INSTALLED=");
            InstalledFontUpdateSnapshot snapshot = null;
            if (installed.Length != 0)
            {
                // Seven fields in Write's order: id, locale, version, sha256, ordinal, payload
                // sha256, source.
                string[] parts = installed.Split('|');
                if (parts.Length != 7) throw new InvalidDataException("安装记录无效");
                FontUpdateSourceKind source;
                // These names must match the enum ToString output that Write stores.
                if (parts[6] == "EmbeddedCatalog") source = FontUpdateSourceKind.EmbeddedCatalog;
                else if (parts[6] == "SignedRemote") source = FontUpdateSourceKind.SignedRemote;
                else throw new InvalidDataException("安装记录来源无效");
                long installedOrdinal = long.Parse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture);
                FontUpdateOrdinalPolicy.Validate(installedOrdinal, "$state.installed.ordinal");
                FontUpdateHashPolicy.ValidateSha256(parts[3], "$state.installed.sha256");
                FontUpdateHashPolicy.ValidateSha256(parts[5], "$state.installed.payloadSha256");
                snapshot = new InstalledFontUpdateSnapshot(parts[0], parts[1], parts[2], parts[3], installedOrdinal, parts[5], source);
            }
            return new FontUpdateClientState(ordinal, sha, false, snapshot);
        }

        private bool Write(FontUpdateClientState state)
        {
            InstalledFontUpdateSnapshot installed = state.Installed;
            string text = Magic + "\n" +
                "HIGHESTORDINAL=" + state.HighestSeenOrdinal.ToString(CultureInfo.InvariantCulture) + "\n" +
                "HIGHESTPAYLOADSHA256=" + state.HighestSeenPayloadSha256 + "\n" +
                "INSTALLED=" + (installed == null ? string.Empty : string.Join("|", new[] { installed.Id, installed.Locale, installed.Version, installed.Sha256,
                    installed.Ordinal.ToString(CultureInfo.InvariantCulture), installed.ManifestPayloadSha256, installed.Source.ToString() })) + "\n";
            try
            {
                // Directory or write failures return false instead of throwing.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                SelfUpdateAtomicFile.WriteBytes(path, new UTF8Encoding(false).GetBytes(text));
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static string Field(string line, string prefix)
        {
            if (line == null || !line.StartsWith(prefix, StringComparison.Ordinal)) throw new InvalidDataException("状态字段缺失：" + prefix);
            return line.Substring(prefix.Length);
        }
    }
}
