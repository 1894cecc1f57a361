/*
 * Validates font update metadata and turns it into download and install instructions, falling back
 * to a pinned built-in catalog whenever a remote check can't be trusted. FontUpdateBaseline reads
 * the two fixed font components from the embedded catalog. FontUpdateService fetches a signed
 * manifest, verifies it against the highest ordinal seen so far, records that ordinal, and wraps
 * the outcome in a FontUpdateCheckResult. The result compares local file hashes with its targets
 * and mints FontUpdateDownloadSelection objects. Every selection carries the pinned catalog, which
 * is checked again each time a download or install spec is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Bribetro.LostArkManager.Catalog;
using Bribetro.LostArkManager.Download;
using Bribetro.LostArkManager.Install;

namespace Bribetro.LostArkManager.FontUpdate
{
    /// <summary>
    /// Shared rules for font component identity: the size limit, the single allowed download host,
    /// the version format and the content-addressed URL shape. Every failure throws
    /// InvalidDataException with a path prefix, so callers can tell which field was rejected.
    /// </summary>
    internal static class FontUpdateIdentityPolicy
    {
        /// <summary>
        /// One GiB. ValidateComponent accepts byte counts from 1 up to and including this value.
        /// </summary>
        internal const long MaximumFontBytes = 1024L * 1024L * 1024L;
        internal const string DownloadHost = "cdn.fontmirror.example";
        internal const string DownloadPrefix = "https://" + DownloadHost + "/lostark-manager/font/";
        /// <summary>
        /// The version is a date with dots followed by "-r" and a revision of 1 to 9 digits with no
        /// leading zero. Nine digits always fit in an int, so the later int.TryParse cannot
        /// overflow.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(@"\A(?<date>[0-9]{4}\.[0-9]{2}\.[0-9]{2})-r(?<revision>[1-9][0-9]{0,8})\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only uppercase hex is accepted, so a lowercase hash is rejected rather than normalised,
        /// and hashes can be compared ordinally everywhere else.
        /// </summary>
        private static readonly Regex ShaPattern = new Regex(@"\A[A-F0-9]{64}\z", RegexOptions.CultureInvariant);
        internal static bool IsSha256(string value) { return value != null && ShaPattern.IsMatch(value); }

        /// <summary>
        /// Only the ids "font-zh-cn" and "font-zh-tw" are accepted, each tied to its own locale.
        /// The version, size, hash and URL are then checked in that order. The hash is checked
        /// before the URL because the URL must embed that exact hash.
        /// </summary>
        internal static FontUpdateComponentSnapshot ValidateComponent(string id, string locale, string version,
            long bytes, string sha256, string rawUrl, FontUpdateSourceKind source, string path)
        {
            string expectedLocale = null;
            if (string.Equals(id, "font-zh-cn", StringComparison.Ordinal)) expectedLocale = "zh-CN";
            else if (string.Equals(id, "font-zh-tw", StringComparison.Ordinal)) expectedLocale = "zh-TW";
            else Fail(path + ".id", "只允许两个固定字体组件");
            if (!string.Equals(locale, expectedLocale, StringComparison.Ordinal)) Fail(path + ".locale", "语言与组件 id 不匹配");
            ParseVersion(version, path + ".version");
            if (bytes <= 0 || bytes > MaximumFontBytes) Fail(path + ".bytes", "字体大小超出允许范围");
            if (sha256 == null || !ShaPattern.IsMatch(sha256)) Fail(path + ".sha256", "必须是大写 SHA-256");
            Uri url = ValidateImmutableUrl(rawUrl, sha256, path + ".url");
            return new FontUpdateComponentSnapshot(id, locale, version, bytes, sha256, url.OriginalString, source);
        }

        /// <summary>
        /// Versions are compared by parsed date first and then by numeric revision, not as strings.
        /// With the same date, "-r3" sorts before "-r10" (3 &lt; 10), although an ordinal string
        /// comparison would put "-r10" first. Either input being invalid throws rather than
        /// returning a result.
        /// </summary>
        internal static int CompareVersions(string left, string right)
        {
            VersionParts a = ParseVersion(left, "$leftVersion");
            VersionParts b = ParseVersion(right, "$rightVersion");
            int byDate = DateTime.Compare(a.Date, b.Date);
            // DateTime.Compare can return any sign-carrying value, so it is normalised to -1 or 1
            // here to match the revision branch's usual -1/0/1.
            if (byDate != 0) return byDate < 0 ? -1 : 1;
            return a.Revision.CompareTo(b.Revision);
        }

        /// <summary>
        /// Two snapshots are the same only when id, locale, version, size, hash and URL all match
        /// exactly. Source is not compared, so an embedded and a remote snapshot with identical
        /// content count as the same. Null on either side gives false.
        /// </summary>
        internal static bool SameIdentity(FontUpdateComponentSnapshot left, FontUpdateComponentSnapshot right)
        {
            return left != null && right != null
                && string.Equals(left.Id, right.Id, StringComparison.Ordinal)
                && string.Equals(left.Locale, right.Locale, StringComparison.Ordinal)
                && string.Equals(left.Version, right.Version, StringComparison.Ordinal)
                && left.Bytes == right.Bytes
                && string.Equals(left.Sha256, right.Sha256, StringComparison.Ordinal)
                && string.Equals(left.Url, right.Url, StringComparison.Ordinal);
        }

        /// <summary>
        /// The raw string is checked textually before Uri parsing, so nothing that Uri would
        /// normalise away can slip through. That covers backslashes, any percent-encoding, empty
        /// segments after the prefix, "/./", "/../" and any "latest" segment in any letter case.
        /// The parsed URI must then be HTTPS on the fixed host and default port, with no
        /// credentials, query or fragment.
        /// </summary>
        internal static Uri ValidateImmutableUrl(string raw, string sha256, string path)
        {
            // Fail throws, so the IndexOf calls below never see a null raw value.
            if (string.IsNullOrWhiteSpace(raw) || !raw.StartsWith(DownloadPrefix, StringComparison.Ordinal)) Fail(path, "必须使用固定小写 HTTPS 域名与路径前缀");
            // The search for "//" starts at the end of the prefix, so the "//" after "https:" is
            // not counted. Any later doubled slash is rejected as an empty segment.
            if (raw.IndexOf('\\') >= 0 || raw.IndexOf('%') >= 0 || raw.IndexOf("//", DownloadPrefix.Length, StringComparison.Ordinal) >= 0
                || raw.IndexOf("/./", StringComparison.Ordinal) >= 0 || raw.IndexOf("/../", StringComparison.Ordinal) >= 0 || raw.IndexOf("/latest", StringComparison.OrdinalIgnoreCase) >= 0) {
                Fail(path, "URL 不得包含编码、空段、dot segment 或 latest");
            }
            Uri uri;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri)) Fail(path, "不是绝对 URL");
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) || !string.Equals(uri.Host, DownloadHost, StringComparison.Ordinal) || !uri.IsDefaultPort) Fail(path, "scheme、host 或 port 不在白名单");
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) Fail(path, "URL 不得包含凭据、query 或 fragment");
            // A valid path splits into exactly six parts. For example,
            // "/lostark-manager/font/v2/<64 hex>/font.lpk" gives "", the three fixed segments, the
            // hash and "font.lpk". An extra directory or a trailing slash changes the count and
            // fails.
            string[] parts = uri.AbsolutePath.Split('/');
            if (parts.Length != 6 || parts[0].Length != 0
                || !string.Equals(parts[1], "lostark-manager", StringComparison.Ordinal)
                || !string.Equals(parts[2], "font", StringComparison.Ordinal)
                || !string.Equals(parts[3], "v2", StringComparison.Ordinal)
                || !string.Equals(parts[4], sha256, StringComparison.Ordinal)
                || !string.Equals(parts[5], "font.lpk", StringComparison.Ordinal)) {
                Fail(path, "不是 SHA-256 内容寻址的不可变 font.lpk 路径");
            }
            return uri;
        }

        private sealed class VersionParts { internal readonly string DateText; internal readonly DateTime Date; internal readonly int Revision; internal VersionParts(string dateText, DateTime date, int revision) { DateText = dateText; Date = date; Revision = revision; } }

        /// <summary>
        /// The regex fixes the shape, and TryParseExact then rejects calendar-invalid dates that
        /// still match the digit pattern, such as month 13 or the 30th of February. A null value is
        /// treated like a failed match instead of throwing from Regex.
        /// </summary>
        private static VersionParts ParseVersion(string value, string path)
        {
            Match match = value == null ? Match.Empty : VersionPattern.Match(value);
            if (!match.Success) Fail(path, "版本必须为 YYYY.MM.DD-rN");
            DateTime date;
            if (!DateTime.TryParseExact(match.Groups["date"].Value, "yyyy.MM.dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) Fail(path, "版本日期无效");
            int revision;
            if (!int.TryParse(match.Groups["revision"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out revision) || revision <= 0) Fail(path, "版本 revision 无效");
            return new VersionParts(match.Groups["date"].Value, date, revision);
        }

        private static void Fail(string path, string message) { throw new InvalidDataException(path + "：" + message); }
    }

    /// <summary>
    /// Checks ordinals written as ten decimal digits: eight digits of date (yyyyMMdd) followed by a
    /// two-digit revision from 01 to 99.
    /// </summary>
    internal static class FontUpdateOrdinalPolicy
    {
        internal static void Validate(long ordinal, string path)
        {
            // Length is checked on the invariant decimal text. A nine-digit value or a negative
            // number, whose '-' sign changes the length, fails here before any date parsing.
            string text = ordinal.ToString(CultureInfo.InvariantCulture);
            if (text.Length != 10) throw new InvalidDataException(path + "：ordinal 必须为 YYYYMMDDRR");
            DateTime date;
            if (!DateTime.TryParseExact(text.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) throw new InvalidDataException(path + "：ordinal 日期无效");
            int revision;
            // NumberStyles.None allows digits only. A trailing "00" parses to 0 and is rejected by
            // the revision <= 0 test.
            if (!int.TryParse(text.Substring(8, 2), NumberStyles.None, CultureInfo.InvariantCulture, out revision) || revision <= 0) throw new InvalidDataException(path + "：ordinal revision 必须为 01..99");
        }

        /// <summary>
        /// Only the date prefix is compared, against issuedAtUtc converted to UTC. The revision
        /// digits are not checked here, so callers that also need them validated must call Validate
        /// as well.
        /// </summary>
        internal static void RequireDateAgreement(long ordinal, DateTimeOffset issuedAtUtc, string path)
        {
            string text = ordinal.ToString(CultureInfo.InvariantCulture);
            if (text.Length != 10) throw new InvalidDataException(path + "：ordinal 必须为 YYYYMMDDRR");
            if (!string.Equals(text.Substring(0, 8), issuedAtUtc.ToUniversalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture), StringComparison.Ordinal)) throw new InvalidDataException(path + "：ordinal 前 8 位与 issuedAtUtc 日期不一致");
        }
    }

    internal static class FontUpdateHashPolicy
    {
        /// <summary>
        /// Enforces the same uppercase 64-character hex rule as IsSha256, written as an explicit
        /// loop. A lowercase 'a' fails because only '0'-'9' and 'A'-'F' pass.
        /// </summary>
        internal static void ValidateSha256(string value, string path)
        {
            if (value == null || value.Length != 64) throw new InvalidDataException(path + "：必须是大写 SHA-256");
            for (int index = 0; index < value.Length; ++index) {
                char ch = value[index];
                bool digit = ch >= '0' && ch <= '9';
                bool upper = ch >= 'A' && ch <= 'F';
                if (!digit && !upper) throw new InvalidDataException(path + "：必须是大写 SHA-256");
            }
        }
    }

    /// <summary>
    /// Holds an RSA public key restricted to a 384-byte (3072-bit) modulus and the exponent bytes
    /// 01 00 01 (65537, big-endian). Any other size or exponent is refused when the key is
    /// constructed.
    /// </summary>
    internal sealed class FontUpdateRsaPublicKey
    {
        private readonly byte[] modulus;
        private readonly byte[] exponent;
        internal FontUpdateRsaPublicKey(string keyId, byte[] modulusValue, byte[] exponentValue)
        {
            if (string.IsNullOrWhiteSpace(keyId)) throw new ArgumentException("keyId is required", "keyId");
            if (modulusValue == null || modulusValue.Length != 384) throw new ArgumentException("RSA-3072 modulus is required", "modulusValue");
            if (exponentValue == null || exponentValue.Length != 3 || exponentValue[0] != 0x01 || exponentValue[1] != 0x00 || exponentValue[2] != 0x01) throw new ArgumentException("RSA exponent 65537 is required", "exponentValue");
            KeyId = keyId;
            // Both arrays are cloned on the way in and again in the getters. Changing the caller's
            // array after construction, or the array a getter returns, never alters the stored
            // key.
            modulus = (byte[])modulusValue.Clone();
            exponent = (byte[])exponentValue.Clone();
        }
        internal string KeyId { get; private set; }
        internal byte[] Modulus { get { return (byte[])modulus.Clone(); } }
        internal byte[] Exponent { get { return (byte[])exponent.Clone(); } }
    }
    /// <summary>
    /// An immutable record of one font component's identity and where it came from. Instances are
    /// built through ValidateComponent, which is what guarantees the fields are valid.
    /// </summary>
    internal sealed class FontUpdateComponentSnapshot
    {
        internal FontUpdateComponentSnapshot(string id, string locale, string version, long bytes, string sha256, string url, FontUpdateSourceKind source)
        { Id = id; Locale = locale; Version = version; Bytes = bytes; Sha256 = sha256; Url = url; Source = source; }
        internal string Id { get; private set; }
        internal string Locale { get; private set; }
        internal string Version { get; private set; }
        internal long Bytes { get; private set; }
        internal string Sha256 { get; private set; }
        internal string Url { get; private set; }
        internal FontUpdateSourceKind Source { get; private set; }
        /// <summary>
        /// Any locale other than exactly "zh-CN" gets the Traditional Chinese label. Valid
        /// snapshots only ever carry "zh-CN" or "zh-TW".
        /// </summary>
        internal string LanguageLabelZhCn { get { return string.Equals(Locale, "zh-CN", StringComparison.Ordinal) ? "简体中文" : "繁体中文"; } }
        /// <summary>
        /// Takes the first 12 characters of the hash for display. This relies on Sha256 being the
        /// validated 64-character value and would throw on a shorter string.
        /// </summary>
        internal string ShortSha256 { get { return Sha256.Substring(0, 12); } }
    }
    /// <summary>
    /// Ties one chosen component to the manifest ordinal and payload hash it came from, together
    /// with the pinned catalog. The constructor is private, so Mint is the only way to create one,
    /// and Mint takes the catalog from a FontUpdateBaseline.
    /// </summary>
    internal sealed class FontUpdateDownloadSelection
    {
        private readonly FontUpdateComponentSnapshot snapshot;
        private readonly InstallCatalogV3 pinnedCatalog;
        private FontUpdateDownloadSelection(FontUpdateComponentSnapshot value, long ordinal, string manifestPayloadSha256, InstallCatalogV3 pinnedCatalogValue)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (pinnedCatalogValue == null) throw new ArgumentNullException("pinnedCatalogValue");
            // The ordinal and manifest hash are validated again here, so a selection with a
            // malformed ordinal can't be built even from the embedded path.
            FontUpdateOrdinalPolicy.Validate(ordinal, "$selection.ordinal");
            FontUpdateHashPolicy.ValidateSha256(manifestPayloadSha256, "$selection.manifestPayloadSha256");
            snapshot = value;
            Ordinal = ordinal;
            ManifestPayloadSha256 = manifestPayloadSha256;
            pinnedCatalog = pinnedCatalogValue;
        }
        internal string ComponentId { get { return snapshot.Id; } }
        internal string Locale { get { return snapshot.Locale; } }
        internal string LanguageLabelZhCn { get { return snapshot.LanguageLabelZhCn; } }
        internal string Version { get { return snapshot.Version; } }
        internal string Sha256 { get { return snapshot.Sha256; } }
        internal string ShortSha256 { get { return snapshot.ShortSha256; } }
        internal FontUpdateSourceKind Source { get { return snapshot.Source; } }
        internal long Ordinal { get; private set; }
        internal string ManifestPayloadSha256 { get; private set; }

        internal static FontUpdateDownloadSelection Mint(FontUpdateComponentSnapshot value, long ordinal, string manifestPayloadSha256, FontUpdateBaseline baseline)
        {
            if (baseline == null) throw new ArgumentNullException("baseline");
            return new FontUpdateDownloadSelection(value, ordinal, manifestPayloadSha256, baseline.PinnedCatalog);
        }

        /// <summary>
        /// The pinned-catalog check runs on every call, not only at construction. Download metadata
        /// comes solely from the snapshot, and the file name is always "font.lpk", matching the
        /// last URL segment that ValidateImmutableUrl requires.
        /// </summary>
        internal DownloadSpec CreateDownloadSpec()
        {
            CatalogV3Loader.RequirePinnedForProduction(pinnedCatalog);
            return new DownloadSpec {
                ComponentId = snapshot.Id,
                Label = snapshot.LanguageLabelZhCn + "字体 " + snapshot.Version,
                Url = snapshot.Url,
                FileName = "font.lpk",
                ExpectedBytes = snapshot.Bytes,
                ExpectedSha256 = snapshot.Sha256
            };
        }

        /// <summary>
        /// The client root must be supplied explicitly and cannot be blank. The cache root comes
        /// from CachePathPolicy, and the expected size and hash are the same values used for the
        /// download spec, so installation checks the file that was downloaded.
        /// </summary>
        internal FontInstallSpec CreateFontInstallSpec(string explicitClientRoot)
        {
            CatalogV3Loader.RequirePinnedForProduction(pinnedCatalog);
            if (string.IsNullOrWhiteSpace(explicitClientRoot)) throw new ArgumentException("客户端根目录不得为空", "explicitClientRoot");
            return new FontInstallSpec {
                ClientRoot = explicitClientRoot,
                CacheRoot = CachePathPolicy.GetDefaultRoot(),
                CacheFileName = "font.lpk",
                ExpectedBytes = snapshot.Bytes,
                ExpectedSha256 = snapshot.Sha256
            };
        }
    }
    /// <summary>
    /// The two font components read from the pinned embedded catalog. This is the fallback source
    /// of targets and the owner of the pinned catalog that every selection carries.
    /// </summary>
    internal sealed class FontUpdateBaseline
    {
        private readonly Dictionary<string, FontUpdateComponentSnapshot> components;
        private readonly InstallCatalogV3 pinnedCatalog;
        private FontUpdateBaseline(Dictionary<string, FontUpdateComponentSnapshot> values,
            InstallCatalogV3 pinnedCatalogValue)
        {
            components = values;
            pinnedCatalog = pinnedCatalogValue;
        }
        /// <summary>
        /// A catalog that allows remote catalog updates is refused even if it is pinned, so the
        /// baseline can't come from a replaceable source. Both components must be present and
        /// valid, otherwise construction throws and no baseline exists.
        /// </summary>
        internal static FontUpdateBaseline FromPinnedEmbeddedCatalog(InstallCatalogV3 catalog)
        {
            CatalogV3Loader.RequirePinnedForProduction(catalog);
            if (catalog.RemoteCatalogUpdatesAllowed) throw new InvalidDataException("窄权限更新检查不接受可替换的远端 catalog");
            Dictionary<string, FontUpdateComponentSnapshot> values = new Dictionary<string, FontUpdateComponentSnapshot>(StringComparer.Ordinal);
            AddPinned(values, catalog.Get("font-zh-cn"), "font-zh-cn", "zh-CN");
            AddPinned(values, catalog.Get("font-zh-tw"), "font-zh-tw", "zh-TW");
            return new FontUpdateBaseline(values, catalog);
        }
        /// <summary>
        /// An id outside the two fixed components throws InvalidDataException rather than returning
        /// null. FontUpdateCheckResult.GetTarget and Verdict surface this when asked about an
        /// unknown id.
        /// </summary>
        internal FontUpdateComponentSnapshot Get(string componentId)
        {
            FontUpdateComponentSnapshot value;
            if (!components.TryGetValue(componentId, out value)) throw new InvalidDataException("未知的字体组件");
            return value;
        }
        /// <summary>
        /// Uses the built-in ordinal and the expected embedded catalog hash as the selection's
        /// provenance, because no verified manifest is involved.
        /// </summary>
        internal FontUpdateDownloadSelection SelectEmbedded(string componentId)
        {
            return FontUpdateDownloadSelection.Mint(
                Get(componentId),
                2026081504L,
                CatalogV3Loader.ExpectedEmbeddedCatalogSha256,
                this);
        }
        internal InstallCatalogV3 PinnedCatalog { get { return pinnedCatalog; } }
        /// <summary>
        /// Accepts only a raw single-file font entry whose download and content sizes and hashes
        /// are identical, whose delivery file is "font.lpk", and which is enabled for both download
        /// and install. After that, the entry must still pass the same ValidateComponent rules as
        /// remote components.
        /// </summary>
        private static void AddPinned(Dictionary<string, FontUpdateComponentSnapshot> values,
            InstallComponentV3 component, string expectedId, string expectedLocale)
        {
            if (component == null || !string.Equals(component.Id, expectedId, StringComparison.Ordinal)
                || !string.Equals(component.Type, "font", StringComparison.Ordinal)
                || !string.Equals(component.Locale, expectedLocale, StringComparison.Ordinal)
                || !component.DownloadEnabled || !component.InstallEnabled
                || !string.Equals(component.TargetKey, "font-main", StringComparison.Ordinal)
                || !string.Equals(component.Adapter, "font-single-file-v1", StringComparison.Ordinal)
                || !string.Equals(component.ContentIdentityKind, "single-file-sha256", StringComparison.Ordinal)
                || !string.Equals(component.ArchiveFormat, "raw", StringComparison.Ordinal)
                || !string.Equals(component.DeliveryFileName, "font.lpk", StringComparison.Ordinal)
                || component.ContentBytes != component.DownloadBytes
                || !string.Equals(component.ContentSha256, component.DownloadSha256, StringComparison.Ordinal)) {
                throw new InvalidDataException("内置字体基线不符合窄权限更新规则");
            }
            FontUpdateComponentSnapshot snapshot = FontUpdateIdentityPolicy.ValidateComponent(
                component.Id, component.Locale, component.Version, component.DownloadBytes,
                component.DownloadSha256, component.DeliveryUrl.OriginalString, FontUpdateSourceKind.EmbeddedCatalog,
                "$embedded." + expectedId);
            // Dictionary.Add would throw on a duplicate key, but the two calls use different ids.
            values.Add(expectedId, snapshot);
        }
    }
    /// <summary>
    /// A verified manifest as handed back by the signature verifier. The component dictionary is
    /// exposed as a field, and FontUpdateCheckResult.Verified copies it instead of keeping a
    /// reference.
    /// </summary>
    internal sealed class FontUpdateManifest
    {
        internal const int StaleWarningDays = 365;
        internal readonly long Ordinal;
        internal readonly DateTimeOffset IssuedAtUtc;
        internal readonly string PayloadSha256;
        internal readonly Dictionary<string, FontUpdateComponentSnapshot> Components;
        internal readonly string[] History;
        internal FontUpdateManifest(long ordinal, DateTimeOffset issuedAtUtc, string payloadSha256,
            Dictionary<string, FontUpdateComponentSnapshot> components, string[] history)
        { Ordinal = ordinal; IssuedAtUtc = issuedAtUtc; PayloadSha256 = payloadSha256; Components = components; History = history ?? new string[0]; }
        /// <summary>
        /// Stale means strictly more than 365 days have passed. Exactly 365.0 days is not stale,
        /// and an issue time later than now gives a negative span, which is also not stale.
        /// </summary>
        internal bool IsStale(DateTimeOffset nowUtc) { return (nowUtc.ToUniversalTime() - IssuedAtUtc).TotalDays > StaleWarningDays; }
    }
    /// <summary>
    /// The caller's view of the font file on disk. The three factories separate "client root not
    /// known", "known but no file" and "file present with this hash".
    /// </summary>
    internal sealed class FontLocalTargetState
    {
        private FontLocalTargetState(bool clientRootKnown, bool exists, string sha256, long bytes)
        { ClientRootKnown = clientRootKnown; Exists = exists; Sha256 = sha256 ?? string.Empty; Bytes = bytes; }
        internal bool ClientRootKnown { get; private set; }
        internal bool Exists { get; private set; }
        internal string Sha256 { get; private set; }
        internal long Bytes { get; private set; }
        internal static FontLocalTargetState Absent() { return new FontLocalTargetState(true, false, null, 0); }
        internal static FontLocalTargetState Present(string sha256, long bytes) { return new FontLocalTargetState(true, true, sha256, bytes); }
        /// <summary>
        /// One shared instance is safe because every property has a private setter and the
        /// constructor is private.
        /// </summary>
        internal static readonly FontLocalTargetState Unknown = new FontLocalTargetState(false, false, null, 0);
    }
    /// <summary>
    /// Result of one check. A Verified result carries its own copy of the manifest targets. An
    /// EmbeddedFallback result has no targets, so every lookup goes to the baseline.
    /// </summary>
    internal sealed class FontUpdateCheckResult
    {
        private readonly FontUpdateBaseline baseline;
        private readonly Dictionary<string, FontUpdateComponentSnapshot> targets;
        private readonly string[] history;
        private FontUpdateCheckResult(FontUpdateCheckState state, FontUpdateFallbackReason fallbackReason,
            long ordinal, string payloadSha256, DateTimeOffset issuedAtUtc, bool staleWarning,
            FontUpdateBaseline baselineValue, Dictionary<string, FontUpdateComponentSnapshot> targetValues, string[] historyValues)
        {
            State = state; FallbackReason = fallbackReason; Ordinal = ordinal; PayloadSha256 = payloadSha256;
            IssuedAtUtc = issuedAtUtc; StaleWarning = staleWarning; baseline = baselineValue; targets = targetValues;
            history = historyValues ?? new string[0];
        }
        internal FontUpdateCheckState State { get; private set; }
        internal FontUpdateFallbackReason FallbackReason { get; private set; }
        internal long Ordinal { get; private set; }
        internal string PayloadSha256 { get; private set; }
        internal DateTimeOffset IssuedAtUtc { get; private set; }
        internal bool StaleWarning { get; private set; }
        internal bool HasVerifiedRemote { get { return State == FontUpdateCheckState.Verified; } }
        internal static FontUpdateCheckResult Verified(FontUpdateManifest manifest, bool staleWarning, FontUpdateBaseline baseline)
        {
            return new FontUpdateCheckResult(FontUpdateCheckState.Verified, FontUpdateFallbackReason.None, manifest.Ordinal,
                manifest.PayloadSha256, manifest.IssuedAtUtc, staleWarning, baseline,
                new Dictionary<string, FontUpdateComponentSnapshot>(manifest.Components, StringComparer.Ordinal), manifest.History);
        }
        internal static FontUpdateCheckResult Fallback(FontUpdateFallbackReason reason, FontUpdateBaseline baseline)
        {
            if (reason == FontUpdateFallbackReason.None) throw new ArgumentException("fallback reason is required", "reason");
            // Fallback results use ordinal 0, a null payload hash and DateTimeOffset.MinValue.
            // These are never turned into a selection, because SelectForDownload goes to
            // SelectEmbedded when targets is null.
            return new FontUpdateCheckResult(FontUpdateCheckState.EmbeddedFallback, reason, 0, null, DateTimeOffset.MinValue, false, baseline, null, null);
        }
        /// <summary>
        /// A manifest target takes priority. An id missing from the manifest falls back to the
        /// baseline entry, so a verified manifest that lists only one font still gives a target for
        /// the other.
        /// </summary>
        internal FontUpdateComponentSnapshot GetTarget(string componentId)
        {
            FontUpdateComponentSnapshot value;
            return targets != null && targets.TryGetValue(componentId, out value) ? value : baseline.Get(componentId);
        }
        internal string[] History { get { return (string[])history.Clone(); } }
        /// <summary>
        /// Checks run in order: an unknown root or null state gives Unknown, a missing file gives
        /// TargetAbsent, and only then are hashes compared ordinally. For example, a present file
        /// whose hash equals the target's gives UpToDate, and any other hash gives UpdateAvailable.
        /// </summary>
        internal FontTargetVerdict Verdict(string componentId, FontLocalTargetState local)
        {
            if (local == null || !local.ClientRootKnown) return FontTargetVerdict.Unknown;
            if (!local.Exists) return FontTargetVerdict.TargetAbsent;
            return string.Equals(local.Sha256, GetTarget(componentId).Sha256, StringComparison.Ordinal)
                ? FontTargetVerdict.UpToDate : FontTargetVerdict.UpdateAvailable;
        }
        /// <summary>
        /// A component taken from the manifest carries the manifest's ordinal and payload hash. A
        /// component not in the manifest, or any component when this is a fallback result, uses the
        /// embedded provenance instead.
        /// </summary>
        internal FontUpdateDownloadSelection SelectForDownload(string componentId)
        {
            FontUpdateComponentSnapshot value;
            return targets != null && targets.TryGetValue(componentId, out value)
                ? FontUpdateDownloadSelection.Mint(value, Ordinal, PayloadSha256, baseline)
                : baseline.SelectEmbedded(componentId);
        }
    }

    /// <summary>
    /// Runs manifest checks in the background. It keeps a highest-seen ordinal through the state
    /// store and turns every expected failure into an embedded fallback result rather than an
    /// exception.
    /// </summary>
    internal sealed class FontUpdateService
    {
        private readonly FontUpdateBaseline baseline;
        private readonly IFontUpdateManifestTransport transport;
        private readonly FontUpdateRsaPublicKey publicKey;
        private readonly IFontUpdateStateStore stateStore;
        private readonly Func<DateTimeOffset> utcNow;
        /// <summary>
        /// Allows one CheckCore at a time, so concurrent checks can't interleave Load and
        /// RecordSeen on the state store.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim checkGate = new System.Threading.SemaphoreSlim(1, 1);

        internal FontUpdateService(FontUpdateBaseline baselineValue, IFontUpdateManifestTransport transportValue,
            FontUpdateRsaPublicKey publicKeyValue, IFontUpdateStateStore stateStoreValue, Func<DateTimeOffset> utcNowValue)
        {
            if (baselineValue == null) throw new ArgumentNullException("baselineValue");
            baseline = baselineValue;
            transport = transportValue;
            publicKey = publicKeyValue;
            stateStore = stateStoreValue;
            // A null clock falls back to the system UTC clock, so callers can inject a fixed time
            // for verification and staleness.
            utcNow = utcNowValue ?? delegate { return DateTimeOffset.UtcNow; };
        }

        internal static FontUpdateService CreateProduction(
            InstallCatalogV3 pinnedEmbeddedCatalog)
        {
            return new FontUpdateService(FontUpdateBaseline.FromPinnedEmbeddedCatalog(pinnedEmbeddedCatalog),
                new HttpFontUpdateManifestTransport(), FontUpdateTrustAnchorV1.CreatePublicKey(),
                FileFontUpdateStateStore.CreateProduction(), delegate { return DateTimeOffset.UtcNow; });
        }

        /// <summary>
        /// Missing transport or key, or a missing state store, produces a completed fallback on the
        /// default scheduler without contacting the network. Otherwise the whole check runs on the
        /// thread pool. The token passed to StartNew cancels the task if it hasn't started yet.
        /// </summary>
        internal System.Threading.Tasks.Task<FontUpdateCheckResult> CheckAsync(System.Threading.CancellationToken cancellationToken)
        {
            if (transport == null || publicKey == null)
                return System.Threading.Tasks.Task.Factory.StartNew<FontUpdateCheckResult>(delegate
                { return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.TrustAnchorUnavailable, baseline); },
                cancellationToken, System.Threading.Tasks.TaskCreationOptions.DenyChildAttach,
                System.Threading.Tasks.TaskScheduler.Default);
            if (stateStore == null)
                return System.Threading.Tasks.Task.Factory.StartNew<FontUpdateCheckResult>(delegate
                { return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.StatePersistenceUnavailable, baseline); },
                cancellationToken, System.Threading.Tasks.TaskCreationOptions.DenyChildAttach,
                System.Threading.Tasks.TaskScheduler.Default);
            return System.Threading.Tasks.Task.Factory.StartNew(delegate { return CheckCore(cancellationToken); },
                cancellationToken, System.Threading.Tasks.TaskCreationOptions.DenyChildAttach,
                System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Persisting the install is best-effort. A missing store, or an I/O, access, security or
        /// data failure, returns false. Any other exception type still propagates.
        /// </summary>
        internal bool RecordInstalled(FontUpdateDownloadSelection selection)
        {
            if (selection == null) throw new ArgumentNullException("selection");
            if (stateStore == null) return false;
            try { return stateStore.RecordInstalled(selection); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.Security.SecurityException) { return false; }
            catch (InvalidDataException) { return false; }
        }

        /// <summary>
        /// Loads state, fetches and reads the response, verifies the payload, works out staleness,
        /// and records the ordinal as seen. A Verified result is returned only after that record
        /// succeeds.
        /// </summary>
        private FontUpdateCheckResult CheckCore(System.Threading.CancellationToken cancellationToken)
        {
            // The wait sits outside the try, so cancellation while waiting throws without reaching
            // the finally and without releasing a slot that was never taken.
            checkGate.Wait(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                FontUpdateClientState state = stateStore == null
                    ? new FontUpdateClientState(2026081504L, CatalogV3Loader.ExpectedEmbeddedCatalogSha256, false, null)
                    : stateStore.Load();
                // State that the store reports as corrupt stops the check before any fetch, since
                // the highest-seen ordinal can't be trusted.
                if (state.IgnoredCorruptState) return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.StatePersistenceUnavailable, baseline);
                // The floor is never below the built-in ordinal. A fresh or lower stored value
                // still gives at least the embedded catalog's ordinal.
                long highest = Math.Max(2026081504L, state.HighestSeenOrdinal);
                byte[] payload;
                // The response is disposed as soon as its payload has been read, before
                // verification starts.
                using (FontUpdateManifestResponse response = transport.Fetch(cancellationToken))
                    payload = FontUpdateResponsePolicy.ReadValidated(response, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                FontUpdateManifest manifest = SignedFontUpdateManifestVerifier.Verify(payload, publicKey, utcNow(), highest);
                bool stale = manifest.IsStale(utcNow());
                // If the seen ordinal can't be stored, the verified manifest is discarded and a
                // fallback is returned instead.
                if (stateStore != null && !stateStore.RecordSeen(manifest.Ordinal, manifest.PayloadSha256))
                    return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.StatePersistenceUnavailable, baseline);
                return FontUpdateCheckResult.Verified(manifest, stale, baseline);
            }
            catch (OperationCanceledException) { throw; }
            catch (FontUpdateProtocolException) { return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.ProtocolRejected, baseline); }
            catch (System.Net.WebException) { return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.NetworkUnavailable, baseline); }
            catch (InvalidDataException) { return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.ManifestRejected, baseline); }
            catch (IOException) { return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.NetworkUnavailable, baseline); }
            catch (CryptographicException) { return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.ManifestRejected, baseline); }
            catch (FormatException) { return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.ManifestRejected, baseline); }
            catch (ArgumentException) { return FontUpdateCheckResult.Fallback(FontUpdateFallbackReason.ManifestRejected, baseline); }
            finally { checkGate.Release(); }
        }
    }

    /// <summary>
    /// An immutable record of an installed font with the ordinal and manifest hash it was installed
    /// from. It mirrors a FontUpdateDownloadSelection, without the size and URL.
    /// </summary>
    internal sealed class InstalledFontUpdateSnapshot
    {
        internal InstalledFontUpdateSnapshot(string id, string locale, string version, string sha256, long ordinal, string manifestPayloadSha256, FontUpdateSourceKind source)
        { Id = id; Locale = locale; Version = version; Sha256 = sha256; Ordinal = ordinal; ManifestPayloadSha256 = manifestPayloadSha256; Source = source; }
        internal string Id { get; private set; }
        internal string Locale { get; private set; }
        internal string Version { get; private set; }
        internal string Sha256 { get; private set; }
        internal long Ordinal { get; private set; }
        internal string ManifestPayloadSha256 { get; private set; }
        internal FontUpdateSourceKind Source { get; private set; }
    }
}
