/*
 * Downloads one catalog object into a cache folder and checks its size and SHA-256 before it
 * becomes the final file; an interrupted transfer is resumed only when a strong ETag from the same
 * source backs the partial. Execute validates the URL, prepares the paths and holds a lease from
 * CachePathPolicy. ExecuteWithLease then either revalidates a cached file, commits a partial that
 * is already complete, or runs a network loop through the transport. ValidateResponse checks each
 * response against the spec, and its validator is saved as resume metadata before AppendResponse
 * writes any bytes. Commit moves the verified partial into place and writes the completion marker
 * last. Progress goes to an optional observer, and the download, write and hash loops check
 * DownloadControl so another thread can pause or cancel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Bribetro.LostArkManager.Download
{
    /// <summary>
    /// Drives one DownloadSpec per Execute call and keeps no per-download state in fields, so all
    /// path, metadata and offset state lives in locals of ExecuteWithLease.
    /// </summary>
    internal sealed class DownloadCacheEngine
    {
        /// <summary>
        /// Accepts only a fully numeric "bytes start-end/total" header, so an unknown total written
        /// as "*" fails the match and is rejected. Because the groups hold only digits,
        /// ValidateResponse can parse them with NumberStyles.None.
        /// </summary>
        private static readonly Regex ContentRangePattern = new Regex("^bytes ([0-9]+)-([0-9]+)/([0-9]+)$", RegexOptions.CultureInvariant);

        private readonly CachePathPolicy paths;
        private readonly IDownloadTransport transport;
        /// <summary>
        /// May be null, in which case Report drops every progress snapshot.
        /// </summary>
        private readonly IDownloadObserver observer;

        /// <summary>
        /// paths and transport are required; observer is optional.
        /// </summary>
        internal DownloadCacheEngine(CachePathPolicy paths, IDownloadTransport transport, IDownloadObserver observer)
        {
            if (paths == null) throw new ArgumentNullException("paths");
            if (transport == null) throw new ArgumentNullException("transport");
            this.paths = paths;
            this.transport = transport;
            this.observer = observer;
        }

        /// <summary>
        /// Turns download failures into a result whose State is Paused, Cancelled or Failed, and
        /// sends the same outcome to the observer. A pause keeps the partial and its resume files,
        /// while a cancel or a content failure deletes them. Any other failure keeps them, so the
        /// next Execute can try to resume.
        /// </summary>
        internal DownloadObjectResult Execute(DownloadSpec spec, DownloadControl control)
        {
            DownloadObjectResult result = new DownloadObjectResult();
            CacheObjectPaths objectPaths = null;
            try
            {
                Report(spec, DownloadRunState.Preparing, 0, spec.ExpectedBytes, 0, "准备安全缓存");
                // The URL is checked before paths.Prepare runs, so a rejected spec never reaches
                // the cache path policy.
                HttpDownloadTransport.ValidateRuntimeUrl(
                    spec.Url, spec.ComponentId, spec.FileName, spec.ExpectedSha256);
                objectPaths = paths.Prepare(spec);
                // Checked before taking the lease, so a pause or cancel requested during
                // preparation returns without acquiring it.
                control.ThrowIfInterrupted();
                // The lease is held for the whole of ExecuteWithLease and released on every exit,
                // including the exceptions that the catches below convert.
                using (paths.AcquireLease(objectPaths))
                {
                    result = ExecuteWithLease(spec, objectPaths, control);
                }
                return result;
            }
            catch (DownloadInterruptedException paused)
            {
                // objectPaths is still null if the interruption came before Prepare returned, and
                // then there is nothing to delete.
                if (!paused.Paused && objectPaths != null) DeletePartial(objectPaths);
                result.State = paused.Paused ? DownloadRunState.Paused : DownloadRunState.Cancelled;
                result.ErrorMessage = paused.Message;
                // ExistingPartialLength reports how much a paused download kept; after a cancel
                // the partial was just deleted, so it reports 0.
                Report(spec, result.State, ExistingPartialLength(objectPaths), spec.ExpectedBytes, 0, paused.Message);
                return result;
            }
            catch (FatalContentException fatal)
            {
                // Content that failed the size or hash check cannot be resumed, so its partial is
                // discarded. FatalContentException derives from IOException, but this catch comes
                // before the general one, so it wins.
                if (objectPaths != null) DeletePartial(objectPaths);
                result.State = DownloadRunState.Failed;
                result.ErrorMessage = fatal.Message;
                Report(spec, result.State, 0, spec.ExpectedBytes, 0, fatal.Message);
                return result;
            }
            catch (Exception ex)
            {
                // Transport, protocol and disk errors land here and keep any partial, so a later
                // Execute may resume from it if its resume metadata still matches.
                result.State = DownloadRunState.Failed;
                result.ErrorMessage = SafeMessage(ex);
                Report(spec, result.State, ExistingPartialLength(objectPaths), spec.ExpectedBytes, 0, result.ErrorMessage);
                return result;
            }
        }

        /// <summary>
        /// Works in this order: revalidate an existing final file, reuse a partial that already has
        /// full length, discard partials that cannot be trusted, then download. It returns a
        /// completed result or throws, and Execute maps the exceptions.
        /// </summary>
        private DownloadObjectResult ExecuteWithLease(DownloadSpec spec, CacheObjectPaths objectPaths, DownloadControl control)
        {
            if (File.Exists(objectPaths.FinalPath))
            {
                // A final file is rehashed on every run rather than trusted because of its
                // completion marker.
                string cachedHash = VerifyFile(spec, objectPaths.FinalPath, control);
                if (string.Equals(cachedHash, spec.ExpectedSha256, StringComparison.Ordinal))
                {
                    // The marker is rewritten and leftover partial and resume files are removed,
                    // so a cache hit also tidies files left beside a valid final file.
                    WriteCompletionMarker(spec, objectPaths);
                    DeleteIfExists(objectPaths.PartialPath);
                    DeleteIfExists(objectPaths.ResumePath);
                    DeleteIfExists(objectPaths.ResumeV2Path);
                    DownloadObjectResult cached = Completed(spec, objectPaths.FinalPath, cachedHash, true, false);
                    Report(spec, DownloadRunState.Completed, spec.ExpectedBytes, spec.ExpectedBytes, 0, "缓存已重新校验");
                    return cached;
                }
                // A final file with the wrong hash or size is removed together with its marker,
                // and the code falls through to download again.
                DeleteIfExists(objectPaths.CompletionPath);
                DeleteIfExists(objectPaths.FinalPath);
            }
            else
            {
                // With no final file present, a leftover marker cannot describe anything valid.
                DeleteIfExists(objectPaths.CompletionPath);
            }

            // The length of the bytes already on disk becomes the start offset of the range
            // request.
            long offset = File.Exists(objectPaths.PartialPath)
                ? CacheFileSafety.GetVerifiedLength(objectPaths.PartialPath)
                : 0L;
            // A partial longer than the catalog size cannot belong to this object, so it is
            // restarted from zero.
            if (offset > spec.ExpectedBytes)
            {
                DeletePartial(objectPaths);
                offset = 0L;
            }

            // Example: with ExpectedBytes 1000, a 1000-byte partial is hashed here. On a match it
            // is committed with resumed true and no request is sent; otherwise it is dropped. The
            // offset > 0 test keeps a zero-byte object out of this branch.
            if (offset == spec.ExpectedBytes && offset > 0L)
            {
                string preHash = VerifyFile(spec, objectPaths.PartialPath, control);
                if (string.Equals(preHash, spec.ExpectedSha256, StringComparison.Ordinal))
                    return Commit(spec, objectPaths, preHash, false, true, control);
                DeletePartial(objectPaths);
                offset = 0L;
            }

            ResumeMetadata metadata = null;
            if (offset > 0)
            {
                // Version 2 metadata is preferred. Version 1 is read only when version 2 is absent
                // or does not match this spec, and it is always taken as issued by the R2 source.
                metadata = ReadResumeV2Metadata(spec, objectPaths.ResumeV2Path);
                if (metadata == null)
                    metadata = ReadResumeV1Metadata(spec, objectPaths.ResumePath);
            }
            // A resume is authorized only by a strong response validator recorded for
            // this partial. Partials without one are restarted.
            if (offset > 0 && (metadata == null || string.IsNullOrEmpty(metadata.StrongETag)))
            {
                DeletePartial(objectPaths);
                offset = 0L;
                metadata = null;
            }

            // resumed ends up in DownloadObjectResult.Resumed. It is cleared when the server
            // forces a restart and can become true again after a failover finds bytes on disk.
            bool resumed = offset > 0L;
            // Bit 1 records that R2 ignored a range once, and bit 2 that the other source did.
            // Example: R2 answers 200 to a ranged request, so bit 1 is set and the loop restarts
            // at 0. If R2 ignores a range again during this call, the set bit makes it throw.
            int zeroRangeRedirectMask = 0;
            // Without the dual-source interface, the transport is treated as a single R2 source
            // and no failover is possible.
            IDualSourceDownloadTransport dualTransport = transport as IDualSourceDownloadTransport;
            while (true)
            {
                control.ThrowIfInterrupted();
                // Asks for room only for the bytes still missing, plus the margin that
                // EnsureDiskSpace adds.
                EnsureDiskSpace(objectPaths.Root, spec.ExpectedBytes - offset);
                DownloadSourceKind activeSource = dualTransport == null
                    ? DownloadSourceKind.R2
                    : dualTransport.CurrentSource;
                // The stored validator is only sent to the source that issued it.
                string ifRange = metadata != null && metadata.Source == activeSource
                    ? metadata.StrongETag
                    : string.Empty;
                try
                {
                    using (DownloadResponse response = transport.Open(spec, offset, ifRange, control))
                    {
                        // Rejects a response from a source other than activeSource, because the
                        // validator sent in ifRange belongs to that source.
                        if (response.Source != activeSource)
                            throw new DownloadProtocolException("下载响应来源与请求线路不一致");
                        // A server may ignore the range. Never trust that 200 as a
                        // continuation: replace the partial and restart once per source
                        // from byte zero.
                        if (offset > 0 && response.StatusCode == 200)
                        {
                            int mask = activeSource == DownloadSourceKind.R2 ? 1 : 2;
                            if ((zeroRangeRedirectMask & mask) != 0)
                                throw new DownloadProtocolException("服务器连续忽略 Range 请求");
                            zeroRangeRedirectMask |= mask;
                            DeletePartial(objectPaths);
                            offset = 0L;
                            metadata = null;
                            resumed = false;
                            continue;
                        }
                        // Bind the source validator before the first byte is written, so a
                        // later network failure resumes against the same object.
                        ValidateResponse(spec, response, offset, ifRange);
                        // A weak or unquoted ETag becomes empty, and an empty validator makes the
                        // next run discard this partial instead of resuming it.
                        string strongETag = StrongETag(response.ETag);
                        // Rewritten on every successful open, including resumed ones, so the
                        // metadata names the source and validator of the bytes that follow.
                        WriteResumeV2Metadata(spec, objectPaths.ResumeV2Path, response.Source, strongETag);
                        metadata = new ResumeMetadata
                        {
                            Source = response.Source,
                            StrongETag = strongETag
                        };
                        AppendResponse(spec, objectPaths.PartialPath, response.Body, offset, response.Source, control);
                    }
                    // Reached only when AppendResponse wrote all ExpectedBytes; a short or long
                    // body throws instead.
                    break;
                }
                catch (DownloadTransportException transportFailure)
                {
                    // A transport failure that happens after a pause or cancel request is reported
                    // as that interruption rather than triggering a source switch.
                    control.ThrowIfInterrupted();
                    // The exception is rethrown unchanged when no second source can be activated,
                    // and the partial stays on disk for a later run.
                    if (dualTransport == null || !dualTransport.TryActivateSecondary(transportFailure))
                        throw;
                    // Bytes written before the failure stay in the partial, so the next attempt
                    // resumes from their verified length on the newly active source.
                    offset = File.Exists(objectPaths.PartialPath)
                        ? CacheFileSafety.GetVerifiedLength(objectPaths.PartialPath)
                        : 0L;
                    resumed = resumed || offset > 0L;
                    Report(spec, DownloadRunState.Downloading, offset, spec.ExpectedBytes, 0,
                        "当前下载线路暂时不可用，正在切换其他线路…");
                    continue;
                }
            }

            // The whole partial is rehashed from disk rather than from the stream, so bytes kept
            // from earlier runs are checked too.
            string hash = VerifyFile(spec, objectPaths.PartialPath, control);
            if (!string.Equals(hash, spec.ExpectedSha256, StringComparison.Ordinal))
            {
                // Thrown as FatalContentException so that Execute deletes the partial and resume
                // files, since resuming corrupt bytes would fail again.
                throw new FatalContentException("SHA-256 校验失败，损坏的 partial 已丢弃");
            }

            return Commit(spec, objectPaths, hash, false, resumed, control);
        }

        /// <summary>
        /// Rejects any response that does not deliver exactly the missing bytes of this object.
        /// Each mismatch throws DownloadProtocolException. That exception is not a
        /// DownloadTransportException, so it fails the download without a source switch and leaves
        /// the partial in place.
        /// </summary>
        private void ValidateResponse(DownloadSpec spec, DownloadResponse response, long offset, string ifRange)
        {
            // A response without a final URI skips the address check.
            if (response.ResponseUri != null)
            {
                Uri catalogUri = HttpDownloadTransport.ValidateRuntimeUrl(
                    spec.Url, spec.ComponentId, spec.FileName, spec.ExpectedSha256);
                Uri expectedUri = response.Source == DownloadSourceKind.R2
                    ? OracleMirrorUrlPolicy.CreateMirrorUri(spec)
                    : catalogUri;
                if (!Uri.Equals(expectedUri, response.ResponseUri))
                    throw new DownloadProtocolException("响应地址与不可变 URL 不一致");
            }
            // A missing header or "identity" is accepted; any other encoding would make the stored
            // bytes differ from the object that is hashed.
            if (!string.IsNullOrEmpty(response.ContentEncoding))
            {
                if (!string.Equals(response.ContentEncoding, "identity", StringComparison.OrdinalIgnoreCase))
                    throw new DownloadProtocolException("下载响应不得压缩编码");
            }

            // A fresh download must be a plain 200 whose length equals the catalog size.
            if (offset == 0L)
            {
                if (response.StatusCode != 200)
                    throw new DownloadProtocolException("新下载必须返回 HTTP 200", response.StatusCode, null);
                if (response.ContentLength != spec.ExpectedBytes)
                    throw new DownloadProtocolException("下载响应 Content-Length 与 catalog 不一致");
                return;
            }

            if (response.StatusCode != 206)
                throw new DownloadProtocolException("续传必须返回 HTTP 206", response.StatusCode, null);
            // Example: ExpectedBytes 1000 and offset 400 require Content-Length 600 and
            // Content-Range "bytes 400-999/1000".
            long expectedRemaining = spec.ExpectedBytes - offset;
            if (response.ContentLength != expectedRemaining)
                throw new DownloadProtocolException("续传 Content-Length 不正确");
            Match match = ContentRangePattern.Match(response.ContentRange ?? string.Empty);
            if (!match.Success)
                throw new DownloadProtocolException("续传缺少合法 Content-Range");
            long start, end, total;
            // TryParse fails for digit strings beyond the range of long, so such values are
            // reported as invalid instead of overflowing.
            if (!long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out start) ||
                !long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out end) ||
                !long.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out total))
            {
                throw new DownloadProtocolException("续传 Content-Range 数值无效");
            }
            if (start != offset || end != spec.ExpectedBytes - 1L || total != spec.ExpectedBytes)
                throw new DownloadProtocolException("续传 Content-Range 与 partial/catalog 不一致");

            // The ETag comparison applies only when both sides hold a strong value; a response
            // without one passes this check because the range checks above already succeeded.
            string responseETag = StrongETag(response.ETag);
            if (!string.IsNullOrEmpty(responseETag) && !string.IsNullOrEmpty(ifRange) &&
                !string.Equals(responseETag, ifRange, StringComparison.Ordinal))
            {
                throw new DownloadProtocolException("续传对象 ETag 已改变");
            }
        }

        /// <summary>
        /// Streams the body into the partial starting at offset and reports progress. It throws
        /// when the body is longer or shorter than ExpectedBytes - offset.
        /// </summary>
        private void AppendResponse(DownloadSpec spec, string partialPath, Stream body, long offset, DownloadSourceKind source, DownloadControl control)
        {
            long completed = offset;
            // Resumed transfers keep their partial bytes, but the speed only counts the
            // bytes received over this live stream.
            Stopwatch stopwatch = Stopwatch.StartNew();
            long lastMilliseconds = 0L;
            long lastBytes = completed;
            // Reads 256 KiB at a time, and the same size is passed as the file buffer.
            byte[] buffer = new byte[256 * 1024];
            Report(spec, DownloadRunState.Downloading, completed, spec.ExpectedBytes, 0,
                offset > 0 ? "正在安全续传" : "正在下载");

            using (FileStream destination = CacheFileSafety.OpenPartialForWrite(partialPath, offset, buffer.Length))
            {
                while (true)
                {
                    control.ThrowIfInterrupted();
                    int read;
                    try
                    {
                        read = body.Read(buffer, 0, buffer.Length);
                    }
                    catch (Exception)
                    {
                        // A read broken by the abort callback is reported as the pause or cancel
                        // that caused it; other read failures propagate unchanged.
                        control.ThrowIfInterrupted();
                        throw;
                    }
                    if (read == 0) break;
                    // Written as a subtraction so that completed + read cannot overflow. Example:
                    // ExpectedBytes 1000, completed 900 and read 200 give 900 > 800, so the
                    // overrun is rejected before any of it is written.
                    if (completed > spec.ExpectedBytes - read)
                        throw new FatalContentException("服务器正文超过 catalog 声明大小");
                    destination.Write(buffer, 0, read);
                    completed += read;

                    long currentMilliseconds = stopwatch.ElapsedMilliseconds;
                    // Limits progress to one report per 150 ms, plus a final report when the last
                    // byte arrives.
                    if (currentMilliseconds - lastMilliseconds >= 150 || completed == spec.ExpectedBytes)
                    {
                        long periodMilliseconds = Math.Max(1L, currentMilliseconds - lastMilliseconds);
                        long receivedThisConnection = completed - lastBytes;
                        // Example: 300,000 bytes over 150 ms gives 300,000 * 1000 / 150 =
                        // 2,000,000 bytes per second. The Math.Max above keeps a zero-length
                        // interval from dividing by zero.
                        long speed = receivedThisConnection * 1000L / periodMilliseconds;
                        Report(spec, DownloadRunState.Downloading, completed, spec.ExpectedBytes, speed,
                            "正在下载并写入独立缓存");
                        lastMilliseconds = currentMilliseconds;
                        lastBytes = completed;
                    }
                }

                // Flush(true) pushes the bytes to disk before the stream closes, so the partial
                // length that the next attempt reads matches what was counted.
                destination.Flush(true);
            }

            // Reached when the body ended early; the partial and resume metadata are kept so the
            // next attempt resumes from here.
            if (completed != spec.ExpectedBytes)
            {
                throw HttpDownloadTransport.CreateReceiveFailure(
                    source,
                    new EndOfStreamException("下载正文提前结束，partial 已保留以便续传"));
            }
        }

        /// <summary>
        /// Returns the upper-case hex SHA-256 of the file, or an empty string when the file is
        /// missing or its length differs from ExpectedBytes. Callers compare it ordinally with
        /// ExpectedSha256, so an expected value with lower-case hex letters never matches.
        /// </summary>
        private string VerifyFile(DownloadSpec spec, string path, DownloadControl control)
        {
            if (!File.Exists(path)) return string.Empty;
            Report(spec, DownloadRunState.Verifying, 0, spec.ExpectedBytes, 0, "正在校验 SHA-256");
            byte[] buffer = new byte[1024 * 1024];
            long verified = 0;
            using (FileStream file = CacheFileSafety.OpenVerified(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                buffer.Length,
                FileOptions.SequentialScan))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                // The length check skips hashing a file that cannot match and gives the empty
                // string for a wrong size.
                if (file.Length != spec.ExpectedBytes) return string.Empty;
                while (true)
                {
                    control.ThrowIfInterrupted();
                    int read = file.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    verified += read;
                    // 0x7FFFFF masks the low 23 bits, so a report fires each time verified reaches
                    // a multiple of 8 MiB. With full 1 MiB reads that is every eighth read, plus
                    // once at the end.
                    if ((verified & 0x7FFFFF) == 0 || verified == spec.ExpectedBytes)
                        Report(spec, DownloadRunState.Verifying, verified, spec.ExpectedBytes, 0, "正在校验 SHA-256");
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// The partial is moved into place before the resume files are removed and the completion
        /// marker is written, so the marker is written only after the final file exists.
        /// </summary>
        private DownloadObjectResult Commit(DownloadSpec spec, CacheObjectPaths objectPaths, string hash, bool cacheHit, bool resumed, DownloadControl control)
        {
            // The last point at which a pause or cancel can stop the run before the cache is
            // changed.
            control.ThrowIfInterrupted();
            Report(spec, DownloadRunState.Committing, spec.ExpectedBytes, spec.ExpectedBytes, 0, "正在原子提交已验证缓存");
            if (File.Exists(objectPaths.FinalPath)) DeleteIfExists(objectPaths.FinalPath);
            CacheFileSafety.MoveVerified(objectPaths.PartialPath, objectPaths.FinalPath);
            DeleteIfExists(objectPaths.ResumePath);
            DeleteIfExists(objectPaths.ResumeV2Path);
            WriteCompletionMarker(spec, objectPaths);
            DownloadObjectResult result = Completed(spec, objectPaths.FinalPath, hash, cacheHit, resumed);
            Report(spec, DownloadRunState.Completed, spec.ExpectedBytes, spec.ExpectedBytes, 0, "下载与 SHA-256 校验完成");
            return result;
        }

        private static DownloadObjectResult Completed(DownloadSpec spec, string finalPath, string hash, bool cacheHit, bool resumed)
        {
            return new DownloadObjectResult
            {
                State = DownloadRunState.Completed,
                FinalPath = finalPath,
                Bytes = spec.ExpectedBytes,
                Sha256 = hash,
                CacheHit = cacheHit,
                Resumed = resumed
            };
        }

        /// <summary>
        /// Writes six newline-terminated lines: the header, the hash of the URL, the expected hash,
        /// the size, the source and the ETag in base64. Base64 keeps the quotes and any other
        /// characters of the ETag on a single line.
        /// </summary>
        private static void WriteResumeV2Metadata(DownloadSpec spec, string path, DownloadSourceKind source, string strongETag)
        {
            string value = "BRIBETRO-RESUME-V2\n" +
                "URLSHA256=" + Sha256Text(spec.Url) + "\n" +
                "OBJECTSHA256=" + spec.ExpectedSha256 + "\n" +
                "BYTES=" + spec.ExpectedBytes.ToString(CultureInfo.InvariantCulture) + "\n" +
                "SOURCE=" + (source == DownloadSourceKind.R2 ? "PRIMARY" : "MIRROR") + "\n" +
                "ETAG64=" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(strongETag ?? string.Empty)) + "\n";
            WriteAtomicText(path, value);
        }

        /// <summary>
        /// Accepts exactly three lines: the header, the hash of the current URL and a base64 ETag.
        /// A fourth line, a different URL or bad base64 returns null. The file records no source,
        /// so R2 is assumed. I/O errors propagate to Execute, while decoding and format errors only
        /// mean there is no resume.
        /// </summary>
        private static ResumeMetadata ReadResumeV1Metadata(DownloadSpec spec, string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                string[] lines;
                using (FileStream file = CacheFileSafety.OpenVerified(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    4096,
                    FileOptions.SequentialScan))
                {
                    // Files larger than 4 KiB are treated as unusable metadata.
                    if (file.Length > 4096) return null;
                    using (StreamReader reader = new StreamReader(file,
                        new System.Text.UTF8Encoding(false, true), false, 1024))
                    {
                        string magic = reader.ReadLine();
                        string urlLine = reader.ReadLine();
                        string etagLine = reader.ReadLine();
                        string extra = reader.ReadLine();
                        lines = new string[] { magic, urlLine, etagLine, extra };
                    }
                }
                // The fourth read must return null, so any extra line rejects the file.
                if (lines[3] != null || lines[0] != "BRIBETRO-RESUME-V1") return null;
                if (lines[1] != "URLSHA256=" + Sha256Text(spec.Url)) return null;
                if (lines[2] == null || !lines[2].StartsWith("ETAG64=", StringComparison.Ordinal)) return null;
                string etag = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lines[2].Substring("ETAG64=".Length)));
                etag = StrongETag(etag);
                return new ResumeMetadata { StrongETag = etag, Source = DownloadSourceKind.R2 };
            }
            catch (IOException)
            {
                throw;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike version 1, version 2 also binds the expected hash and size, so metadata left at
        /// this path for a different object is rejected.
        /// </summary>
        private static ResumeMetadata ReadResumeV2Metadata(DownloadSpec spec, string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                string[] lines;
                using (FileStream file = CacheFileSafety.OpenVerified(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    4096,
                    FileOptions.SequentialScan))
                {
                    if (file.Length > 4096) return null;
                    using (StreamReader reader = new StreamReader(file,
                        new System.Text.UTF8Encoding(false, true), false, 1024))
                    {
                        List<string> values = new List<string>();
                        string item;
                        while ((item = reader.ReadLine()) != null) values.Add(item);
                        lines = values.ToArray();
                    }
                }
                // Six lines match what WriteResumeV2Metadata produces, because its trailing
                // newline does not yield a seventh line. Example: a changed catalog hash makes the
                // third line differ, so null is returned and the partial is then discarded.
                if (lines.Length != 6 || lines[0] != "BRIBETRO-RESUME-V2" ||
                    lines[1] != "URLSHA256=" + Sha256Text(spec.Url) ||
                    lines[2] != "OBJECTSHA256=" + spec.ExpectedSha256 ||
                    lines[3] != "BYTES=" + spec.ExpectedBytes.ToString(CultureInfo.InvariantCulture) ||
                    !lines[4].StartsWith("SOURCE=", StringComparison.Ordinal) ||
                    !lines[5].StartsWith("ETAG64=", StringComparison.Ordinal))
                {
                    return null;
                }
                DownloadSourceKind source;
                // Maps the two labels written by WriteResumeV2Metadata back to their
                // DownloadSourceKind values; any other label rejects the file.
                if (lines[4] == "SOURCE=PRIMARY") source = DownloadSourceKind.R2;
                else if (lines[4] == "SOURCE=MIRROR") source = DownloadSourceKind.Oracle;
                else return null;
                string strongETag = StrongETag(System.Text.Encoding.UTF8.GetString(
                    Convert.FromBase64String(lines[5].Substring("ETAG64=".Length))));
                return new ResumeMetadata { Source = source, StrongETag = strongETag };
            }
            catch (IOException)
            {
                throw;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The marker records hash, size and file name. ExecuteWithLease still rehashes the final
        /// file and does not read the marker.
        /// </summary>
        private static void WriteCompletionMarker(DownloadSpec spec, CacheObjectPaths objectPaths)
        {
            string value = "BRIBETRO-CACHE-V1\nSHA256=" + spec.ExpectedSha256 + "\n" +
                "BYTES=" + spec.ExpectedBytes.ToString(CultureInfo.InvariantCulture) + "\n" +
                "FILE=" + spec.FileName + "\n";
            WriteAtomicText(objectPaths.CompletionPath, value);
        }

        private static void WriteAtomicText(string destination, string text)
        {
            // A GUID suffix and FileMode.CreateNew give each writer its own temporary file.
            string temporary = destination + ".tmp." + Guid.NewGuid().ToString("N");
            byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(text);
            try
            {
                using (FileStream file = CacheFileSafety.OpenVerified(
                    temporary,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                {
                    file.Write(bytes, 0, bytes.Length);
                    // WriteThrough and Flush(true) push the bytes to disk before the move puts
                    // them at the destination.
                    file.Flush(true);
                }
                DeleteIfExists(destination);
                CacheFileSafety.MoveVerified(temporary, destination);
            }
            finally
            {
                // After a successful move the temporary file is gone, so this only cleans up when
                // writing or moving failed.
                TryDeleteIfExists(temporary);
            }
        }

        /// <summary>
        /// Returns the value only when it is a quoted strong validator of at most 240 characters,
        /// and an empty string otherwise. Example: W/"abc" and abc both give empty, while "abc"
        /// with its quotes is kept.
        /// </summary>
        private static string StrongETag(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 240) return string.Empty;
            if (value.StartsWith("W/", StringComparison.OrdinalIgnoreCase)) return string.Empty;
            if (value.Length < 2 || value[0] != '"' || value[value.Length - 1] != '"') return string.Empty;
            return value;
        }

        /// <summary>
        /// Produces upper-case hex of the UTF-8 hash, so the metadata files hold a fixed-length
        /// value instead of the URL itself.
        /// </summary>
        private static string Sha256Text(string value)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value))).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Example: with 100 MB still to fetch, the drive needs 100 MB plus the 16 MiB margin free;
        /// otherwise an IOException fails the download before more is written.
        /// </summary>
        private static void EnsureDiskSpace(string root, long remaining)
        {
            if (remaining <= 0L) return;
            try
            {
                string driveRoot = Path.GetPathRoot(root);
                DriveInfo drive = new DriveInfo(driveRoot);
                const long safetyMargin = 16L * 1024L * 1024L;
                if (drive.AvailableFreeSpace < remaining + safetyMargin)
                    throw new IOException("缓存磁盘空间不足，需要至少 " + FormatBytes(remaining + safetyMargin));
            }
            catch (ArgumentException)
            {
                // A non-drive path leaves the actual file-system write to report the condition.
            }
        }

        private static void DeletePartial(CacheObjectPaths objectPaths)
        {
            DeleteIfExists(objectPaths.PartialPath);
            DeleteIfExists(objectPaths.ResumePath);
            DeleteIfExists(objectPaths.ResumeV2Path);
        }

        /// <summary>
        /// Used only for progress after a failure, so any error while reading the length is
        /// reported as 0.
        /// </summary>
        private static long ExistingPartialLength(CacheObjectPaths objectPaths)
        {
            if (objectPaths == null || !File.Exists(objectPaths.PartialPath)) return 0L;
            try { return CacheFileSafety.GetVerifiedLength(objectPaths.PartialPath); }
            catch { return 0L; }
        }

        private static void DeleteIfExists(string path)
        {
            CacheFileSafety.DeleteVerifiedIfExists(path);
        }

        private static void TryDeleteIfExists(string path)
        {
            CacheFileSafety.TryDeleteVerifiedIfExists(path);
        }

        /// <summary>
        /// Sends a new snapshot on each call; QueueIndex and QueueCount stay 0 because this engine
        /// fills in neither.
        /// </summary>
        private void Report(DownloadSpec spec, DownloadRunState state, long completed, long total, long speed, string message)
        {
            if (observer == null) return;
            DownloadProgressSnapshot snapshot = new DownloadProgressSnapshot();
            snapshot.State = state;
            snapshot.ComponentId = spec.ComponentId;
            snapshot.Label = spec.Label;
            snapshot.FileName = spec.FileName;
            snapshot.CompletedBytes = completed;
            snapshot.TotalBytes = total;
            snapshot.BytesPerSecond = speed;
            snapshot.Message = message;
            observer.Report(snapshot);
        }

        /// <summary>
        /// Replaces line breaks with spaces and cuts the text to 180 characters so the message fits
        /// a single status line.
        /// </summary>
        private static string SafeMessage(Exception exception)
        {
            if (exception == null || string.IsNullOrWhiteSpace(exception.Message)) return "下载失败";
            string value = exception.Message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return value.Length <= 180 ? value : value.Substring(0, 180);
        }

        /// <summary>
        /// Uses decimal units of 1000, not 1024. Example: 1,500,000 gives "1.50 MB" and 999 gives
        /// "999 B".
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            if (bytes >= 1000L * 1000L * 1000L) return (bytes / 1000.0 / 1000.0 / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
            if (bytes >= 1000L * 1000L) return (bytes / 1000.0 / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " MB";
            if (bytes >= 1000L) return (bytes / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " KB";
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        /// <summary>
        /// Keeps the source with the validator so that the validator is only sent back to the
        /// server that issued it.
        /// </summary>
        private sealed class ResumeMetadata
        {
            internal DownloadSourceKind Source;
            internal string StrongETag;
        }

        /// <summary>
        /// Marks a content failure, which Execute handles by discarding the partial.
        /// </summary>
        private sealed class FatalContentException : IOException
        {
            internal FatalContentException(string message) : base(message) { }
        }
    }

    /// <summary>
    /// ExpectedBytes and ExpectedSha256 are the only size and hash the engine accepts for the
    /// downloaded file.
    /// </summary>
    internal sealed class DownloadSpec
    {
        internal string ComponentId;
        internal string Label;
        internal string Url;
        internal string FileName;
        internal long ExpectedBytes;
        internal string ExpectedSha256;
    }

    internal sealed class DownloadProgressSnapshot
    {
        internal DownloadRunState State;
        internal string ComponentId;
        internal string Label;
        internal string FileName;
        internal int QueueIndex;
        internal int QueueCount;
        internal long CompletedBytes;
        internal long TotalBytes;
        internal long BytesPerSecond;
        internal string Message;

        /// <summary>
        /// Example: 250 of 1000 bytes gives 25. A zero or negative total gives 0, and a completed
        /// count at or above the total gives 100.
        /// </summary>
        internal int Percent
        {
            get
            {
                if (TotalBytes <= 0L) return 0;
                long value = CompletedBytes >= TotalBytes ? 100L : CompletedBytes * 100L / TotalBytes;
                return (int)Math.Max(0L, Math.Min(100L, value));
            }
        }
    }

    internal sealed class DownloadObjectResult
    {
        internal DownloadRunState State;
        internal string FinalPath;
        internal long Bytes;
        internal string Sha256;
        internal bool CacheHit;
        internal bool Resumed;
        internal string ErrorMessage;
    }

    internal sealed class DownloadPlanResult
    {
        internal DownloadRunState State;
        internal string ErrorMessage;
        internal readonly List<DownloadObjectResult> Objects = new List<DownloadObjectResult>();
    }

    internal sealed class DownloadProtocolException : IOException
    {
        /// <summary>
        /// Stays 0 when the failure is not tied to an HTTP status.
        /// </summary>
        internal readonly int StatusCode;
        internal DownloadProtocolException(string message) : this(message, 0, null) { }
        internal DownloadProtocolException(string message, int statusCode, Exception inner)
            : base(message, inner) { StatusCode = statusCode; }
    }

    internal sealed class DownloadTransportException : IOException
    {
        internal readonly DownloadSourceKind SourceKind;
        internal readonly DownloadFailureKind FailureKind;
        internal readonly int StatusCode;
        /// <summary>
        /// This engine does not read these fields; it only passes the whole exception to
        /// TryActivateSecondary.
        /// </summary>
        internal readonly bool FallbackEligible;

        internal DownloadTransportException(
            string message,
            DownloadSourceKind source,
            DownloadFailureKind failureKind,
            int statusCode,
            bool fallbackEligible,
            Exception inner) : base(message, inner)
        {
            SourceKind = source;
            FailureKind = failureKind;
            StatusCode = statusCode;
            FallbackEligible = fallbackEligible;
        }
    }

    /// <summary>
    /// Paused tells Execute whether to keep the partial (pause) or delete it (cancel).
    /// </summary>
    internal sealed class DownloadInterruptedException : OperationCanceledException
    {
        internal readonly bool Paused;
        internal DownloadInterruptedException(bool paused) : base(paused ? "下载已暂停" : "下载已取消") { Paused = paused; }
    }

    /// <summary>
    /// Lets other threads pause or cancel a download. The worker notices through ThrowIfInterrupted
    /// and, while blocked, through the registered abort callback.
    /// </summary>
    internal sealed class DownloadControl : IDisposable
    {
        private readonly object sync = new object();
        private Action abortCurrent;
        /// <summary>
        /// 0 means running, 1 means a pause was requested and 2 means a cancel was requested; it is
        /// only changed through Interlocked calls.
        /// </summary>
        private int requestState;
        private bool disposed;

        internal bool IsPauseRequested { get { return Thread.VolatileRead(ref requestState) == 1; } }
        internal bool IsCancellationRequested { get { return Thread.VolatileRead(ref requestState) == 2; } }

        internal void RequestPause()
        {
            // Changes the state only from 0 to 1, so a pause never replaces a cancel and a
            // repeated pause does not abort a second time.
            if (Interlocked.CompareExchange(ref requestState, 1, 0) == 0)
            {
                AbortCurrent();
            }
        }

        internal void RequestCancel()
        {
            // Unconditional, so a cancel overrides a pending pause.
            Interlocked.Exchange(ref requestState, 2);
            AbortCurrent();
        }

        internal void ResetForResume()
        {
            // Only a pause can be cleared; a cancel is final. One exchange checks and clears, so a
            // cancel arriving in between is never overwritten.
            if (Interlocked.CompareExchange(ref requestState, 0, 1) == 2) throw new InvalidOperationException("已取消的下载不能继续");
        }

        /// <summary>
        /// Pause is checked first, but the two states exclude each other because requestState holds
        /// a single value.
        /// </summary>
        internal void ThrowIfInterrupted()
        {
            int state = Thread.VolatileRead(ref requestState);
            if (state == 1) throw new DownloadInterruptedException(true);
            if (state == 2) throw new DownloadInterruptedException(false);
        }

        /// <summary>
        /// Keeps one abort action at a time, and a new registration replaces the previous one.
        /// </summary>
        internal IDisposable RegisterAbort(Action abort)
        {
            if (abort == null) throw new ArgumentNullException("abort");
            lock (sync)
            {
                ThrowIfDisposed();
                abortCurrent = abort;
            }
            // Checked after the action is stored, so a request that arrived just before
            // registration still aborts it instead of being missed.
            if (IsPauseRequested || IsCancellationRequested)
                AbortCurrent();
            return new AbortRegistration(this, abort);
        }

        private void AbortCurrent()
        {
            Action current;
            // The action is copied under the lock but invoked outside it, so a slow callback does
            // not hold the lock.
            lock (sync) current = abortCurrent;
            if (current != null)
            {
                // Errors from the abort action are ignored, because the request state is already
                // set and ThrowIfInterrupted will report it.
                try { current(); }
                catch { }
            }
        }

        private void Unregister(Action action)
        {
            lock (sync)
            {
                // Clears the slot only while it still holds this action, so disposing an old
                // registration leaves a newer one in place.
                if (ReferenceEquals(abortCurrent, action)) abortCurrent = null;
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException("DownloadControl");
        }

        /// <summary>
        /// Disposal cancels the download and drops the abort action, and later RegisterAbort calls
        /// throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            RequestCancel();
            lock (sync)
            {
                abortCurrent = null;
                disposed = true;
            }
        }

        private sealed class AbortRegistration : IDisposable
        {
            private DownloadControl owner;
            private readonly Action action;
            internal AbortRegistration(DownloadControl owner, Action action)
            {
                this.owner = owner;
                this.action = action;
            }
            public void Dispose()
            {
                // Swapping owner to null makes Dispose call Unregister at most once.
                DownloadControl current = Interlocked.Exchange(ref owner, null);
                if (current != null) current.Unregister(action);
            }
        }
    }
}
