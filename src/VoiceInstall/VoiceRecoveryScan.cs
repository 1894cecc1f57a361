/*
 * Stores, per relative path, a file's size, modification ticks and last verified SHA-256 in a JSON
 * document, and declares the option, item and result types that a voice-file scan fills in. Load
 * reads that document back and accepts it only if every field checks out: schema number, client
 * root, manifest version and each entry. On any failure it returns null and sets a short reason
 * string. TrySave writes the same fields through VoiceRecoveryStore.AtomicWriteBytes and reports
 * failure as false rather than throwing. VoiceScanResult sorts scan items into lists and derives
 * its byte totals from them on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.VoiceInstall
{
    /// <summary>
    /// An in-memory table of per-file verification records, filled by Put or Load and written back
    /// by TrySave.
    /// </summary>
    internal sealed class VoiceScanCache
    {
        /// <summary>
        /// Load compares this value with the raw JSON number text, so a stored 1 matches but 1.0 or
        /// 01 gives "schema-mismatch".
        /// </summary>
        internal const int SchemaVersion = 1;
        /// <summary>
        /// 8 * 1024 * 1024 = 8,388,608 bytes. Load treats an empty file or a larger one as corrupt
        /// before parsing, and passes the same limit to the parser.
        /// </summary>
        const int MaximumBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Seven fractional digits and a literal Z. The value is formatted as given without
        /// conversion, so Put needs a UTC nowUtc for the Z to hold.
        /// </summary>
        const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

        /// <summary>
        /// Keys are compared ordinally and ignore case, so "Voice/A.wem" and "voice/a.wem" share
        /// one slot, and a later Put or loaded entry replaces the earlier one.
        /// </summary>
        readonly Dictionary<string, VoiceScanCacheEntry> entries =
            new Dictionary<string, VoiceScanCacheEntry>(StringComparer.OrdinalIgnoreCase);

        internal string ManifestVersion = String.Empty;
        internal string ClientRoot = String.Empty;

        internal int Count { get { return entries.Count; } }

        /// <summary>
        /// A null path is looked up as an empty string instead of throwing; an absent path yields
        /// null.
        /// </summary>
        internal VoiceScanCacheEntry Find(string relativePath)
        {
            VoiceScanCacheEntry entry;
            return entries.TryGetValue(relativePath ?? String.Empty, out entry) ? entry : null;
        }

        /// <summary>
        /// Replaces any existing record for the path without validating it. Only the ticks of
        /// mtimeUtc are kept, so its DateTimeKind is lost.
        /// </summary>
        internal void Put(string relativePath, long bytes, DateTime mtimeUtc, string sha256, DateTime nowUtc)
        {
            VoiceScanCacheEntry entry = new VoiceScanCacheEntry();
            entry.RelativePath = relativePath;
            entry.Bytes = bytes;
            entry.MtimeUtcTicks = mtimeUtc.Ticks;
            entry.LastVerifiedSha256 = sha256;
            entry.LastVerifiedAtUtc = nowUtc.ToString(TimeFormat, CultureInfo.InvariantCulture);
            entries[relativePath] = entry;
        }

        /// <summary>
        /// Checks run in order: file exists, size, object shape, schema, client root, manifest
        /// version, then each entry. The first failure returns null with its reason, and "ok" is
        /// set only when a cache is returned.
        /// </summary>
        internal static VoiceScanCache Load(VoiceRecoveryPaths paths, string manifestVersion, out string reason)
        {
            reason = "missing";
            if (paths == null) { throw new ArgumentNullException("paths"); }
            // Reason stays "missing" here.
            if (!File.Exists(paths.ScanCachePath)) { return null; }
            try
            {
                byte[] bytes = File.ReadAllBytes(paths.ScanCachePath);
                if (bytes.Length == 0 || bytes.Length > MaximumBytes)
                {
                    reason = "corrupt";
                    return null;
                }
                // The parsed root must be a JSON object holding all four top-level keys; anything
                // else is corrupt.
                Dictionary<string, object> model = StrictJsonParser.ParseUtf8(bytes, MaximumBytes)
                                                   as Dictionary<string, object>;
                if (model == null || !model.ContainsKey("schemaVersion") || !model.ContainsKey("manifestVersion")
                    || !model.ContainsKey("clientRoot") || !model.ContainsKey("entries"))
                {
                    reason = "corrupt";
                    return null;
                }
                JsonNumber schemaNumber = model["schemaVersion"] as JsonNumber;
                if (schemaNumber == null || !String.Equals(schemaNumber.Raw, SchemaVersion.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                {
                    reason = "schema-mismatch";
                    return null;
                }
                string clientRoot = model["clientRoot"] as string;
                // Trailing separators are trimmed only from the stored root. A stored "C:\Game\"
                // matches a paths.ClientRoot of "C:\Game", but a paths.ClientRoot that itself ends
                // in a separator never matches.
                if (clientRoot == null || !String.Equals(clientRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        paths.ClientRoot, StringComparison.OrdinalIgnoreCase))
                {
                    reason = "client-root-mismatch";
                    return null;
                }
                string cachedManifestVersion = model["manifestVersion"] as string;
                if (cachedManifestVersion == null)
                {
                    reason = "corrupt";
                    return null;
                }
                // A null manifestVersion skips this check, and the cache then carries whatever
                // version was stored.
                if (manifestVersion != null && !String.Equals(cachedManifestVersion, manifestVersion, StringComparison.Ordinal))
                {
                    reason = "manifest-version-mismatch";
                    return null;
                }
                List<object> list = model["entries"] as List<object>;
                if (list == null)
                {
                    reason = "corrupt";
                    return null;
                }
                VoiceScanCache cache = new VoiceScanCache();
                cache.ManifestVersion = cachedManifestVersion;
                // Keeps the stored root string untrimmed.
                cache.ClientRoot = clientRoot;
                // One bad entry rejects the whole file; there is no partial load.
                for (int i = 0; i < list.Count; i = checked(i + 1))
                {
                    Dictionary<string, object> node = list[i] as Dictionary<string, object>;
                    if (node == null) { reason = "corrupt"; return null; }
                    VoiceScanCacheEntry entry = new VoiceScanCacheEntry();
                    string relativePath = node.ContainsKey("relativePath") ? (node["relativePath"] as string) : null;
                    if (relativePath == null) { reason = "corrupt"; return null; }
                    // The value returned by Validate, not the raw JSON text, becomes both the
                    // stored path and the dictionary key.
                    try { entry.RelativePath = VoiceRelativePathRules.Validate(relativePath, "$cache"); }
                    catch (InvalidDataException) { reason = "corrupt"; return null; }
                    JsonNumber bytesNumber = node.ContainsKey("bytes") ? (node["bytes"] as JsonNumber) : null;
                    JsonNumber mtimeNumber = node.ContainsKey("mtimeUtcTicks") ? (node["mtimeUtcTicks"] as JsonNumber) : null;
                    // NumberStyles.None rejects a sign, whitespace, a decimal point and an
                    // exponent, so -5 or 1e3 is corrupt. A value beyond Int64 also fails TryParse.
                    if (bytesNumber == null
                        || !Int64.TryParse(bytesNumber.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out entry.Bytes)
                        || mtimeNumber == null
                        || !Int64.TryParse(mtimeNumber.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out entry.MtimeUtcTicks))
                    {
                        reason = "corrupt";
                        return null;
                    }
                    entry.LastVerifiedSha256 = node.ContainsKey("lastVerifiedSha256") ? (node["lastVerifiedSha256"] as string) : null;
                    // Only the length is checked here, not whether the characters are hex.
                    if (entry.LastVerifiedSha256 == null || entry.LastVerifiedSha256.Length != 64)
                    {
                        reason = "corrupt";
                        return null;
                    }
                    // Optional. A missing or non-string value becomes null, which TrySave passes
                    // to QuoteOrNull.
                    entry.LastVerifiedAtUtc = node.ContainsKey("lastVerifiedAtUtc") ? (node["lastVerifiedAtUtc"] as string) : null;
                    // Duplicate paths that differ only in case collapse into one entry, and the
                    // last one wins.
                    cache.entries[entry.RelativePath] = entry;
                }
                reason = "ok";
                return cache;
            }
            catch (InvalidDataException) { reason = "corrupt"; return null; }
            catch (IOException) { reason = "corrupt"; return null; }
            catch (UnauthorizedAccessException) { reason = "corrupt"; return null; }
            catch (DecoderFallbackException) { reason = "corrupt"; return null; }
        }

        /// <summary>Atomic write. A failure downgrades to cache-miss for the caller.</summary>
        internal bool TrySave(VoiceRecoveryPaths paths, string manifestVersion)
        {
            try
            {
                // Creates the state directory before the atomic write so that a first save can
                // succeed.
                Directory.CreateDirectory(paths.StateRoot);
                StringBuilder builder = new StringBuilder(4096);
                builder.Append("{\"schemaVersion\":").Append(SchemaVersion);
                // A null version is saved as an empty string, so a later Load given a non-empty
                // version reports "manifest-version-mismatch".
                builder.Append(",\"manifestVersion\":").Append(VoiceJsonText.Quote(manifestVersion ?? String.Empty));
                builder.Append(",\"clientRoot\":").Append(VoiceJsonText.Quote(paths.ClientRoot));
                builder.Append(",\"entries\":[");
                bool first = true;
                // Entries are written in dictionary enumeration order, not sorted.
                foreach (KeyValuePair<string, VoiceScanCacheEntry> pair in entries)
                {
                    if (!first) { builder.Append(','); }
                    first = false;
                    VoiceScanCacheEntry entry = pair.Value;
                    builder.Append("{\"relativePath\":").Append(VoiceJsonText.Quote(entry.RelativePath));
                    builder.Append(",\"bytes\":").Append(entry.Bytes.ToString(CultureInfo.InvariantCulture));
                    builder.Append(",\"mtimeUtcTicks\":").Append(entry.MtimeUtcTicks.ToString(CultureInfo.InvariantCulture));
                    builder.Append(",\"lastVerifiedSha256\":").Append(VoiceJsonText.Quote(entry.LastVerifiedSha256));
                    builder.Append(",\"lastVerifiedAtUtc\":").Append(VoiceJsonText.QuoteOrNull(entry.LastVerifiedAtUtc));
                    builder.Append('}');
                }
                builder.Append("]}");
                // UTF-8 without a byte-order mark.
                VoiceRecoveryStore.AtomicWriteBytes(paths.ScanCachePath, new UTF8Encoding(false).GetBytes(builder.ToString()));
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>
    /// NowUtc is taken once, when the options object is constructed, not when the scan runs.
    /// </summary>
    internal sealed class VoiceScanOptions
    {
        internal VoiceScanMode Mode;
        internal VoiceMetadataPolicy MetadataPolicy;
        internal VoiceCachePolicy CachePolicy;
        internal DateTime NowUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// LiveBytes starts at -1. FirstOverwriteBackupBytes adds only positive sizes, so an item never
    /// given a live size adds nothing.
    /// </summary>
    internal sealed class VoiceScanItem
    {
        internal string RelativePath;
        internal VoiceScanDisposition Disposition;
        internal string Reason = String.Empty;
        internal long TargetBytes;
        internal long LiveBytes = -1;
        internal bool LiveExists;
        internal string LiveSha256;
        internal bool Hashed;
        internal bool CacheHit;
        internal bool Managed;
        internal bool FirstOverwriteBackupNeeded;
        internal string Phase = String.Empty;
        internal string ConvergenceKind = String.Empty;
        internal string ConvergenceReason = String.Empty;
    }

    internal sealed class VoiceRestoreProjectionItem
    {
        internal string RelativePath;
        internal VoiceRestoreAction Action;
        internal bool HadOriginal;
        internal string Reason = String.Empty;
    }

    /// <summary>
    /// Items are sorted into the five plan lists. The byte properties below recompute their totals
    /// on each read rather than caching them.
    /// </summary>
    internal sealed class VoiceScanResult
    {
        internal VoiceScanMode RequestedMode;
        internal VoiceScanMode EffectiveMode;
        internal bool ManifestAvailable = false;
        internal string ManifestVersion = String.Empty;
        internal long ManifestOrdinal;
        internal int ManifestFileCount;
        internal long ManifestTotalBytes;
        internal bool ManifestStale = false;
        internal readonly List<VoiceScanItem> UpToDate = new List<VoiceScanItem>();
        internal readonly List<VoiceScanItem> ToDownload = new List<VoiceScanItem>();
        internal readonly List<VoiceScanItem> ToUpdate = new List<VoiceScanItem>();
        internal readonly List<VoiceScanItem> ToRetire = new List<VoiceScanItem>();
        internal readonly List<VoiceScanItem> Conflicts = new List<VoiceScanItem>();
        internal readonly List<VoiceRestoreProjectionItem> RestoreProjection = new List<VoiceRestoreProjectionItem>();
        internal readonly List<string> Warnings = new List<string>();
        internal int ManagedCount;
        internal int DamagedSidecarCount;
        internal int ManagedOutsideManifestCount;
        internal int PendingConvergenceCount;
        internal string CacheStatus = "missing";
        internal bool CacheUsed = false;
        internal bool CacheSaved = false;
        internal string IndexStatus = "missing";
        internal bool IndexRebuildNeeded = false;
        internal bool IndexRebuilt = false;
        internal string JournalRelativePath;
        internal string JournalStatus = "none";
        internal string JournalStep;
        internal int HashedFileCount;
        internal long HashedBytes;
        internal bool OwnershipWritesPerformed = false;

        internal bool IsUpToDate
        {
            // RestoreProjection and Warnings do not affect this, and a result with no manifest is
            // never up to date even when every list is empty.
            get { return ManifestAvailable && ToDownload.Count == 0 && ToUpdate.Count == 0 && ToRetire.Count == 0 && Conflicts.Count == 0; }
        }

        /// <summary>
        /// Zero or negative targets count as 0. An overflowing sum throws OverflowException because
        /// of checked.
        /// </summary>
        static long SumTargetBytes(List<VoiceScanItem> items)
        {
            long total = 0;
            for (int i = 0; i < items.Count; i = checked(i + 1))
            {
                total = checked(total + (items[i].TargetBytes > 0 ? items[i].TargetBytes : 0));
            }
            return total;
        }

        /// <summary>Bounded plan figures; never a PAD scan or a whole-install hash.</summary>
        internal long DownloadBytes { get { return SumTargetBytes(ToDownload); } }
        internal long UpdateBytes { get { return SumTargetBytes(ToUpdate); } }
        /// <summary>
        /// Sums live sizes, not target sizes, across ToUpdate and UpToDate. For example, flagged
        /// items with LiveBytes 500 and -1 give 500 + 0 = 500.
        /// </summary>
        internal long FirstOverwriteBackupBytes
        {
            get
            {
                long total = 0;
                List<VoiceScanItem>[] lists = new List<VoiceScanItem>[] { ToUpdate, UpToDate };
                for (int l = 0; l < lists.Length; l = checked(l + 1))
                {
                    for (int i = 0; i < lists[l].Count; i = checked(i + 1))
                    {
                        VoiceScanItem item = lists[l][i];
                        if (item.FirstOverwriteBackupNeeded && item.LiveBytes > 0)
                        {
                            total = checked(total + item.LiveBytes);
                        }
                    }
                }
                return total;
            }
        }
        /// <summary>
        /// The largest single target size among downloads and updates. It is 0 when both lists are
        /// empty or every target is zero or negative.
        /// </summary>
        internal long LargestWriteBytes
        {
            get
            {
                long largest = 0;
                List<VoiceScanItem>[] lists = new List<VoiceScanItem>[] { ToDownload, ToUpdate };
                for (int l = 0; l < lists.Length; l = checked(l + 1))
                {
                    for (int i = 0; i < lists[l].Count; i = checked(i + 1))
                    {
                        if (lists[l][i].TargetBytes > largest) { largest = lists[l][i].TargetBytes; }
                    }
                }
                return largest;
            }
        }
    }

}
