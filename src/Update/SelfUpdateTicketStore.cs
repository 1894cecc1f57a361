/*
 * Stores the self-update ticket as a small JSON file and reads it back under strict rules. Read
 * parses at most 8192 bytes, requires exactly the keys in RequiredKeys, and checks each field's
 * type, range and format. For bad content it returns null and reports why through the reason out
 * parameter instead of throwing. Write and Advance serialize the ticket by hand in the same key
 * order and pass the bytes to SelfUpdateAtomicFile, and Advance lets the state move only forward.
 * NewToken produces the 64-character uppercase hex token that TokenPattern accepts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Bribetro.LostArkManager.Catalog;

namespace Bribetro.LostArkManager.Update
{
    internal static class SelfUpdateTicketStore
    {
        /// <summary>
        /// Read rejects a ticket file that is empty or longer than this many bytes, and passes the
        /// same limit to the JSON parser.
        /// </summary>
        internal const int MaximumTicketBytes = 8192;
        private const int SchemaVersionValue = 1;
        private static readonly Regex TokenPattern =
            new Regex("\\A[A-F0-9]{64}\\z", RegexOptions.CultureInvariant);
        private static readonly Regex Sha256Pattern =
            new Regex("\\A[A-F0-9]{64}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts only the layout yyyy-MM-ddTHH:mm:ssZ; offsets and fractional seconds do not
        /// match.
        /// </summary>
        private static readonly Regex TimestampPattern =
            new Regex("\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}Z\\z", RegexOptions.CultureInvariant);
        private static readonly Regex VersionPattern =
            new Regex("\\A[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}(\\.[0-9]{1,5})?\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// The exact key set of a ticket: Read fails when any of these is missing or when any other
        /// key is present, and Serialize writes them in this order.
        /// </summary>
        private static readonly string[] RequiredKeys = new[] {
            "schemaVersion", "token", "state", "initiatorPid", "helperPid", "targetPath",
            "targetCurrentBytes", "targetCurrentSha256", "pendingPath", "pendingBytes", "pendingSha256",
            "fromVersion", "toVersion", "manifestOrdinal", "createdAtUtc", "expiresAtUtc", "confirmedAtUtc"
        };

        /// <summary>
        /// Formats 32 bytes from the cryptographic generator as two uppercase hex digits each,
        /// giving 64 characters that match TokenPattern.
        /// </summary>
        internal static string NewToken()
        {
            var bytes = new byte[32];
            using (var random = new RNGCryptoServiceProvider()) {
                random.GetBytes(bytes);
            }
            var text = new StringBuilder(64);
            for (var index = 0; index < bytes.Length; index++) {
                text.Append(bytes[index].ToString("X2", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        /// <summary>
        /// Returns the parsed ticket with reason ok. Otherwise it returns null with reason missing,
        /// io-error, access-denied, size, not-an-object or invalid:&lt;message&gt;. A null paths
        /// argument throws.
        /// </summary>
        internal static SelfUpdateTicket Read(SelfUpdatePaths paths, out string reason)
        {
            // Set first so the early return for a nonexistent file reports missing.
            reason = "missing";
            if (paths == null) {
                throw new ArgumentNullException("paths");
            }
            if (!File.Exists(paths.TicketPath)) {
                return null;
            }
            byte[] bytes;
            try {
                bytes = File.ReadAllBytes(paths.TicketPath);
            } catch (IOException) {
                reason = "io-error";
                return null;
            } catch (UnauthorizedAccessException) {
                reason = "access-denied";
                return null;
            }
            if (bytes.Length <= 0 || bytes.Length > MaximumTicketBytes) {
                reason = "size";
                return null;
            }
            try {
                var value = StrictJsonParser.ParseUtf8(bytes, MaximumTicketBytes)
                    as System.Collections.Generic.Dictionary<string, object>;
                if (value == null) {
                    reason = "not-an-object";
                    return null;
                }
                // Runs before any field is read, so the indexer lookups below cannot hit a missing
                // key.
                CheckKeys(value);
                if (Integer(value, "schemaVersion") != SchemaVersionValue) {
                    throw new InvalidDataException("schemaVersion 不受支持");
                }
                var ticket = new SelfUpdateTicket();
                ticket.Token = Text(value, "token");
                if (!TokenPattern.IsMatch(ticket.Token)) {
                    throw new InvalidDataException("token 格式无效");
                }
                ticket.State = ParseState(Text(value, "state"));
                ticket.InitiatorPid = PositiveInteger(value, "initiatorPid");
                // A JSON null helperPid becomes -1; a number must still be a positive int.
                ticket.HelperPid = OptionalPositiveInteger(value, "helperPid");
                ticket.TargetPath = Text(value, "targetPath");
                ticket.TargetCurrentBytes = PositiveLong(value, "targetCurrentBytes");
                ticket.TargetCurrentSha256 = Text(value, "targetCurrentSha256");
                if (!Sha256Pattern.IsMatch(ticket.TargetCurrentSha256)) {
                    throw new InvalidDataException("targetCurrentSha256 格式无效");
                }
                ticket.PendingPath = Text(value, "pendingPath");
                ticket.PendingBytes = PositiveLong(value, "pendingBytes");
                ticket.PendingSha256 = Text(value, "pendingSha256");
                if (!Sha256Pattern.IsMatch(ticket.PendingSha256)) {
                    throw new InvalidDataException("pendingSha256 格式无效");
                }
                ticket.FromVersion = Text(value, "fromVersion");
                ticket.ToVersion = Text(value, "toVersion");
                if (!VersionPattern.IsMatch(ticket.FromVersion) || !VersionPattern.IsMatch(ticket.ToVersion)) {
                    throw new InvalidDataException("版本号格式无效");
                }
                ticket.ManifestOrdinal = PositiveLong(value, "manifestOrdinal");
                ticket.CreatedAtUtc = Timestamp(Text(value, "createdAtUtc"), "createdAtUtc");
                ticket.ExpiresAtUtc = Timestamp(Text(value, "expiresAtUtc"), "expiresAtUtc");
                // Equal timestamps are rejected too, so a valid ticket spans at least one second.
                if (ticket.ExpiresAtUtc <= ticket.CreatedAtUtc) {
                    throw new InvalidDataException("expiresAtUtc 必须晚于 createdAtUtc");
                }
                // confirmedAtUtc may be null in any state except Confirmed, which the next check
                // enforces.
                var confirmed = value["confirmedAtUtc"];
                if (confirmed != null) {
                    var text = confirmed as string;
                    if (text == null) {
                        throw new InvalidDataException("confirmedAtUtc 必须是字符串或 null");
                    }
                    ticket.ConfirmedAtUtc = Timestamp(text, "confirmedAtUtc");
                    ticket.HasConfirmedAt = true;
                }
                if (ticket.State == SelfUpdateTicketState.Confirmed && !ticket.HasConfirmedAt) {
                    throw new InvalidDataException("Confirmed 状态必须带 confirmedAtUtc");
                }
                // The catch below turns any InvalidDataException from these checks or the parser
                // into a null result with an invalid: reason.
                SelfUpdatePathSafety.RequireLocalAbsoluteShape(ticket.TargetPath, "targetPath");
                SelfUpdatePathSafety.RequireLocalAbsoluteShape(ticket.PendingPath, "pendingPath");
                reason = "ok";
                return ticket;
            } catch (InvalidDataException exception) {
                reason = "invalid:" + exception.Message;
                return null;
            }
        }

        internal static void Write(SelfUpdatePaths paths, SelfUpdateTicket ticket)
        {
            if (paths == null) {
                throw new ArgumentNullException("paths");
            }
            if (ticket == null) {
                throw new ArgumentNullException("ticket");
            }
            // The update folder is created first because the atomic write targets a file inside
            // it. The JSON is encoded as UTF-8 without a byte order mark.
            Directory.CreateDirectory(paths.UpdateRoot);
            SelfUpdateAtomicFile.WriteBytes(paths.TicketPath, new UTF8Encoding(false).GetBytes(Serialize(ticket)));
        }

        /// <summary>
        /// Compares the enum's numeric values, so any strictly later value is accepted, including
        /// one that skips states. The same value or an earlier one is refused.
        /// </summary>
        internal static bool CanAdvance(SelfUpdateTicketState from, SelfUpdateTicketState to)
        {
            return to > from;
        }

        internal static void Advance(
            SelfUpdatePaths paths,
            SelfUpdateTicket ticket,
            SelfUpdateTicketState next,
            DateTimeOffset nowUtc)
        {
            // The ticket is changed in memory first and then written in full. Moving to Confirmed
            // also stamps the given time in UTC.
            if (!CanAdvance(ticket.State, next)) {
                throw new InvalidDataException("ticket 状态只能单向推进：" + ticket.State + " -> " + next);
            }
            ticket.State = next;
            if (next == SelfUpdateTicketState.Confirmed) {
                ticket.ConfirmedAtUtc = nowUtc.ToUniversalTime();
                ticket.HasConfirmedAt = true;
            }
            Write(paths, ticket);
        }

        /// <summary>
        /// A missing ticket is not an error.
        /// </summary>
        internal static void Delete(SelfUpdatePaths paths)
        {
            if (File.Exists(paths.TicketPath)) {
                File.Delete(paths.TicketPath);
            }
        }

        /// <summary>
        /// Gives the exact spellings ParseState accepts. Any other value throws, so Serialize never
        /// writes a state text that Read would reject.
        /// </summary>
        internal static string StateText(SelfUpdateTicketState value)
        {
            switch (value) {
                case SelfUpdateTicketState.Issued: return "Issued";
                case SelfUpdateTicketState.Consumed: return "Consumed";
                case SelfUpdateTicketState.AwaitingConfirmation: return "AwaitingConfirmation";
                case SelfUpdateTicketState.Confirmed: return "Confirmed";
                default: throw new InvalidDataException("未知 ticket 状态");
            }
        }

        /// <summary>
        /// Writes the keys in RequiredKeys order, with numbers in the invariant culture. helperPid
        /// and confirmedAtUtc become JSON null when their Has flags are false, and string values go
        /// through SelfUpdateAtomicFile.Quote.
        /// </summary>
        internal static string Serialize(SelfUpdateTicket ticket)
        {
            var text = new StringBuilder(1024);
            text.Append("{\"schemaVersion\":").Append(SchemaVersionValue);
            text.Append(",\"token\":").Append(SelfUpdateAtomicFile.Quote(ticket.Token));
            text.Append(",\"state\":").Append(SelfUpdateAtomicFile.Quote(StateText(ticket.State)));
            text.Append(",\"initiatorPid\":").Append(ticket.InitiatorPid.ToString(CultureInfo.InvariantCulture));
            text.Append(",\"helperPid\":").Append(
                ticket.HasHelperPid ? ticket.HelperPid.ToString(CultureInfo.InvariantCulture) : "null");
            text.Append(",\"targetPath\":").Append(SelfUpdateAtomicFile.Quote(ticket.TargetPath));
            text.Append(",\"targetCurrentBytes\":")
                .Append(ticket.TargetCurrentBytes.ToString(CultureInfo.InvariantCulture));
            text.Append(",\"targetCurrentSha256\":")
                .Append(SelfUpdateAtomicFile.Quote(ticket.TargetCurrentSha256));
            text.Append(",\"pendingPath\":").Append(SelfUpdateAtomicFile.Quote(ticket.PendingPath));
            text.Append(",\"pendingBytes\":").Append(ticket.PendingBytes.ToString(CultureInfo.InvariantCulture));
            text.Append(",\"pendingSha256\":").Append(SelfUpdateAtomicFile.Quote(ticket.PendingSha256));
            text.Append(",\"fromVersion\":").Append(SelfUpdateAtomicFile.Quote(ticket.FromVersion));
            text.Append(",\"toVersion\":").Append(SelfUpdateAtomicFile.Quote(ticket.ToVersion));
            text.Append(",\"manifestOrdinal\":")
                .Append(ticket.ManifestOrdinal.ToString(CultureInfo.InvariantCulture));
            text.Append(",\"createdAtUtc\":").Append(SelfUpdateAtomicFile.Quote(Iso(ticket.CreatedAtUtc)));
            text.Append(",\"expiresAtUtc\":").Append(SelfUpdateAtomicFile.Quote(Iso(ticket.ExpiresAtUtc)));
            text.Append(",\"confirmedAtUtc\":").Append(
                ticket.HasConfirmedAt ? SelfUpdateAtomicFile.Quote(Iso(ticket.ConfirmedAtUtc)) : "null");
            text.Append('}');
            return text.ToString();
        }

        /// <summary>
        /// Converts to UTC and drops fractional seconds, so 10:30:45.678 at +02:00 becomes
        /// 08:30:45Z, the form Timestamp parses back.
        /// </summary>
        internal static string Iso(DateTimeOffset value)
        {
            return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        private static SelfUpdateTicketState ParseState(string value)
        {
            if (string.Equals(value, "Issued", StringComparison.Ordinal)) return SelfUpdateTicketState.Issued;
            if (string.Equals(value, "Consumed", StringComparison.Ordinal)) return SelfUpdateTicketState.Consumed;
            if (string.Equals(value, "AwaitingConfirmation", StringComparison.Ordinal)) return SelfUpdateTicketState.AwaitingConfirmation;
            if (string.Equals(value, "Confirmed", StringComparison.Ordinal)) return SelfUpdateTicketState.Confirmed;
            throw new InvalidDataException("未知 ticket 状态");
        }

        private static void CheckKeys(System.Collections.Generic.Dictionary<string, object> value)
        {
            // Two passes: first every required key must be present, then every key present must be
            // one of them.
            var allowed = new System.Collections.Generic.HashSet<string>(RequiredKeys, StringComparer.Ordinal);
            for (var index = 0; index < RequiredKeys.Length; index++) {
                if (!value.ContainsKey(RequiredKeys[index])) {
                    throw new InvalidDataException("缺少键 " + RequiredKeys[index]);
                }
            }
            foreach (var key in value.Keys) {
                if (!allowed.Contains(key)) {
                    throw new InvalidDataException("包含未知键 " + key);
                }
            }
        }

        private static string Text(System.Collections.Generic.Dictionary<string, object> value, string key)
        {
            var text = value[key] as string;
            if (text == null) {
                throw new InvalidDataException(key + " 必须是字符串");
            }
            return text;
        }

        /// <summary>
        /// NumberStyles.None refuses signs, spaces and group separators in the raw text, so -5 or
        /// 1,000 fail. Values past int.MaxValue fail the parse too. All of these report the
        /// must-be-an-integer error.
        /// </summary>
        private static int Integer(System.Collections.Generic.Dictionary<string, object> value, string key)
        {
            var number = value[key] as JsonNumber;
            int parsed;
            if (number == null || !number.IsInteger ||
                !int.TryParse(number.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)) {
                throw new InvalidDataException(key + " 必须是整数");
            }
            return parsed;
        }

        private static int PositiveInteger(System.Collections.Generic.Dictionary<string, object> value, string key)
        {
            var parsed = Integer(value, key);
            if (parsed <= 0) {
                throw new InvalidDataException(key + " 必须是正整数");
            }
            return parsed;
        }

        private static int OptionalPositiveInteger(
            System.Collections.Generic.Dictionary<string, object> value,
            string key)
        {
            // A JSON null yields -1, which no accepted positive value can equal.
            return value[key] == null ? -1 : PositiveInteger(value, key);
        }

        /// <summary>
        /// Same parse as Integer but into a long, with zero and negatives rejected in the same
        /// check.
        /// </summary>
        private static long PositiveLong(System.Collections.Generic.Dictionary<string, object> value, string key)
        {
            var number = value[key] as JsonNumber;
            long parsed;
            if (number == null || !number.IsInteger ||
                !long.TryParse(number.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ||
                parsed <= 0) {
                throw new InvalidDataException(key + " 必须是正 64 位整数");
            }
            return parsed;
        }

        private static DateTimeOffset Timestamp(string value, string key)
        {
            // The regex fixes the layout, and TryParseExact then rejects impossible values the
            // digits alone allow, such as month 13 or hour 25.
            if (value == null || !TimestampPattern.IsMatch(value)) {
                throw new InvalidDataException(key + " 必须是秒精度 UTC 时间");
            }
            DateTime parsed;
            if (!DateTime.TryParseExact(
                value,
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out parsed)) {
                throw new InvalidDataException(key + " UTC 时间无效");
            }
            // AdjustToUniversal leaves parsed as UTC, so the result carries a zero offset.
            return new DateTimeOffset(parsed, TimeSpan.Zero);
        }
    }
}
