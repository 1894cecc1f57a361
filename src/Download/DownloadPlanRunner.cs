/*
 * Runs a list of download specs one object at a time on a background worker thread. It also
 * freezes a plan so per-object progress can be turned into overall bytes and a percent. Start
 * copies the list and resets the run; the worker takes queue[index] under the lock, runs a
 * DownloadCacheEngine outside it, then advances on success or stops. Engine reports pass through
 * QueueObserver into OnProgress, which stamps the queue position and raises Progress. Paused and
 * Failed snapshots are held until the worker exits, then raised ahead of Finished. All shared
 * state is guarded by sync, and events are raised outside the lock.
 */
using System;
using System.IO;

using System.Collections.Generic;
using System.Threading;

namespace Bribetro.LostArkManager.Download {
/// <summary>
/// Immutable view of a validated plan where prefixBytes[i] is the sum of ExpectedBytes of every
/// item before i; sizes 100, 50, 30 give prefix 0, 100, 150, 180.
/// </summary>
internal sealed class DownloadPlanProjection {
    private readonly DownloadSpec[] specs;
    /// <summary>
    /// Holds Count + 1 entries, so the last slot is the plan total.
    /// </summary>
    private readonly long[] prefixBytes;
    private DownloadPlanProjection(DownloadSpec[] frozenSpecs, long[] frozenPrefixBytes) { specs = frozenSpecs; prefixBytes = frozenPrefixBytes; }
    internal int Count { get { return specs.Length; } }
    internal long TotalBytes { get { return prefixBytes[specs.Length]; } }
    internal DownloadSpec this[int index] { get { return specs[index]; } }
    /// <summary>
    /// Copies the list so later changes to the caller's list do not affect the projection, and
    /// rejects the whole plan on the first invalid item.
    /// </summary>
    internal static DownloadPlanProjection Freeze(System.Collections.Generic.IList<DownloadSpec> plan) {
        if (plan == null || plan.Count == 0) throw new InvalidDataException("下载计划为空");
        DownloadSpec[] frozen = new DownloadSpec[plan.Count];
        // checked guards the Count + 1 array length against int overflow.
        long[] prefix = new long[checked(plan.Count + 1)];
        long total = 0;
        for (int i = 0; i < plan.Count; i=checked(i + 1)) {
            DownloadSpec item = plan[i];
            // Each item must be non-null with positive ExpectedBytes and non-empty ComponentId,
            // FileName and ExpectedSha256; Label is not checked, and the message uses the 1-based
            // position.
            if (item == null || item.ExpectedBytes <= 0 || String.IsNullOrEmpty(item.ComponentId) || String.IsNullOrEmpty(item.FileName) || String.IsNullOrEmpty(item.ExpectedSha256)) throw new InvalidDataException("下载计划第 " + Text(checked(i+1)) + " 项无效");
            frozen[i]=item;
            // Stored before this item's bytes are added, so prefix[i] excludes item i.
            prefix[i]=total;
            // Throws OverflowException if the running total passes the long range.
            total=checked(total+item.ExpectedBytes);
        }
        prefix[plan.Count]=total;
        return new DownloadPlanProjection(frozen,prefix);
    }
    /// <summary>
    /// Returns null when the snapshot fits the frozen plan, otherwise the first failing check:
    /// queue length, index range, then ordinal component id, label and file name, total bytes, and
    /// completed bytes.
    /// </summary>
    internal string DescribeMismatch(DownloadProgressSnapshot snapshot) {
        if (snapshot == null) return "下载进度快照缺失";
        if (snapshot.QueueCount != specs.Length) return "下载队列长度 " + Text(snapshot.QueueCount) + " 与本次冻结计划的 " + Text(specs.Length) + " 不一致";
        if (snapshot.QueueIndex < 0 || snapshot.QueueIndex >= specs.Length) return "下载队列位置 " + Text(snapshot.QueueIndex) + " 越出本次冻结计划";
        DownloadSpec item = specs[snapshot.QueueIndex];
        String position = "第 " + Text(checked(snapshot.QueueIndex + 1)) + " / " + Text(specs.Length) + " 项";
        if (!String.Equals(snapshot.ComponentId, item.ComponentId, StringComparison.Ordinal)) return position + " 的组件标识与冻结计划不一致";
        if (!String.Equals(snapshot.Label, item.Label, StringComparison.Ordinal)) return position + " 的对象标识与冻结计划不一致";
        if (!String.Equals(snapshot.FileName, item.FileName, StringComparison.Ordinal)) return position + " 的文件名与冻结计划不一致";
        if (snapshot.TotalBytes != item.ExpectedBytes) return position + " 的总字节与冻结计划不一致";
        // CompletedBytes equal to ExpectedBytes is allowed, meaning the object is finished.
        if (snapshot.CompletedBytes < 0 || snapshot.CompletedBytes > item.ExpectedBytes) return position + " 的已完成字节越出该对象范围";
        return null;
    }
    /// <summary>
    /// Adds the bytes of all earlier objects to the current object's progress; with sizes 100, 50,
    /// 30 and index 1 at 20 bytes this gives 120.
    /// </summary>
    internal long CompletedBytes(DownloadProgressSnapshot snapshot) {
        String mismatch = DescribeMismatch(snapshot);
        if (mismatch != null) throw new InvalidDataException(mismatch);
        long raw = checked(prefixBytes[snapshot.QueueIndex] + snapshot.CompletedBytes);
        // Clamps the result into the range 0 to TotalBytes.
        if (raw < 0) return 0;
        long denominator = TotalBytes;
        return raw <= denominator ? raw : denominator;
    }
    internal int Percent(DownloadProgressSnapshot snapshot) {
        long total = TotalBytes;
        if (total <= 0) return 0;
        // Multiplies before dividing so integer division floors only once; 120 of 180 gives 12000
        // / 180 = 66.
        long percent = checked(CompletedBytes(snapshot) * 100L) / total;
        return checked((int)(percent > 100L ? 100L : percent));
    }
    private static String Text(int value) { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
}
/// Owns exactly one download worker and serializes queue/control operations.
internal sealed class DownloadPlanRunner : IDisposable {
    private readonly object sync = new Object();
    private readonly CachePathPolicy cachePaths;
    private readonly IDownloadTransport transport;
    /// <summary>
    /// Copy of the list passed to Start; index is the position of the next object to run and
    /// survives Pause and Resume.
    /// </summary>
    private List<DownloadSpec> queue;
    /// <summary>
    /// Results of finished objects in queue order, copied into every plan result.
    /// </summary>
    private readonly List<DownloadObjectResult> completed = new List<DownloadObjectResult>();
    /// <summary>
    /// Per-run signal object handed to the engine; Pause and Cancel reach the engine only through
    /// it.
    /// </summary>
    private DownloadControl control;
    private Thread worker;
    /// <summary>
    /// Paused or Failed snapshot held back until the worker exits, so it is raised just before any
    /// Finished event.
    /// </summary>
    private DownloadProgressSnapshot deferredTerminalProgress;
    private int index;
    private DownloadRunState state = DownloadRunState.Idle;
    private bool cancelPending;
    /// <summary>
    /// Counts the extra worker run used to carry a cancel through; it caps such restarts at one.
    /// </summary>
    private int cancelCleanupAttempts;
    private bool disposed;

    /// <summary>
    /// Raised on the worker thread, never while sync is held.
    /// </summary>
    internal event Action<DownloadProgressSnapshot> Progress;
    internal event Action<DownloadPlanResult> Finished;

    internal DownloadPlanRunner(CachePathPolicy cachePaths, IDownloadTransport transport) {
        if (cachePaths == null) throw new ArgumentNullException("cachePaths");
        if (transport == null) throw new ArgumentNullException("transport");
        this.cachePaths = cachePaths;
        this.transport = transport;
    }

    internal DownloadRunState State { get { lock (sync) { return state; } } }

    /// <summary>
    /// Refuses to start while a worker is alive; otherwise begins from the first object and
    /// discards earlier completed results.
    /// </summary>
    internal void Start(IList<DownloadSpec> specs) {
        if (specs == null || specs.Count == 0) throw new ArgumentException("下载队列为空", "specs");
        lock (sync) {
            ThrowIfDisposed();
            if (IsWorkerActive()) throw new InvalidOperationException("下载任务已经在运行");
            queue = new List<DownloadSpec>(specs);
            completed.Clear();
            index = 0;
            cancelPending = false;
            cancelCleanupAttempts = 0;
            deferredTerminalProgress = null;
            // Only Start resets a dual-source transport; Resume keeps its per-operation state.
            IDualSourceDownloadTransport dual = transport as IDualSourceDownloadTransport;
            if (dual != null) dual.ResetForOperation();
            // The control of an earlier run is disposed as in Resume; no worker uses it any more.
            if (control != null) control.Dispose();
            control = new DownloadControl();
            // Preparing is set before the thread starts, so a Pause issued right away is accepted.
            state = DownloadRunState.Preparing;
            StartWorkerLocked();
        }
    }

    /// <summary>
    /// Does nothing outside Downloading, Preparing and Verifying; Pausing stays in place until the
    /// engine returns Paused.
    /// </summary>
    internal void Pause() {
        lock (sync) {
            if (state != DownloadRunState.Downloading && state != DownloadRunState.Preparing && state != DownloadRunState.Verifying) return;
            state = DownloadRunState.Pausing;
            control.RequestPause();
        }
    }

    /// <summary>
    /// Continues at the current index and keeps the completed results; a fresh control is needed
    /// because the old one still carries the pause or cancel request.
    /// </summary>
    internal void Resume() {
        lock (sync) {
            ThrowIfDisposed();
            if (state != DownloadRunState.Paused && state != DownloadRunState.Failed) throw new InvalidOperationException("当前下载状态不能继续");
            if (IsWorkerActive()) throw new InvalidOperationException("下载线程尚未停止");
            control.Dispose();
            control = new DownloadControl();
            cancelPending = false;
            cancelCleanupAttempts = 0;
            state = DownloadRunState.Preparing;
            StartWorkerLocked();
        }
    }

    /// <summary>
    /// Ignored once the run is Completed, Cancelled or Idle. A running worker sees the request
    /// through control; a stopped one with objects left is restarted once, so the engine can handle
    /// the cancel for the current object.
    /// </summary>
    internal void Cancel() {
        lock (sync) {
            if (state == DownloadRunState.Completed || state == DownloadRunState.Cancelled || state == DownloadRunState.Idle) return;
            cancelPending = true;
            if (control == null) control = new DownloadControl();
            control.RequestCancel();
            if (!IsWorkerActive() && queue != null && index < queue.Count) {
                cancelCleanupAttempts = 1;
                state = DownloadRunState.Preparing;
                StartWorkerLocked();
            }
        }
    }

    /// <summary>
    /// Caller must hold sync; the background flag keeps this thread from holding the process open.
    /// </summary>
    private void StartWorkerLocked() {
        worker = new Thread(Run);
        worker.IsBackground = true;
        worker.Name = "BRIBETRO download-cache worker";
        worker.Start();
    }

    private void Run() {
        DownloadPlanResult terminal = null;
        DownloadProgressSnapshot deferred = null;
        bool restartForOwnershipCleanup = false;
        try {
            while (true) {
                DownloadSpec spec;
                int current;
                int count;
                // Only the queue position is read under the lock; the engine runs outside it, so
                // State, Pause and Cancel are not blocked during a transfer.
                lock (sync) {
                    if (queue == null || index >= queue.Count) { state = DownloadRunState.Completed; terminal = MakePlanResult(DownloadRunState.Completed, null); break; }
                    spec = queue[index];
                    current = index;
                    count = queue.Count;
                }
                // Captures index and count now, so every snapshot from this engine carries this
                // object's position.
                QueueObserver observer = new QueueObserver(this, current, count);
                DownloadCacheEngine engine = new DownloadCacheEngine(cachePaths, transport, observer);
                DownloadObjectResult result = engine.Execute(spec, control);
                lock (sync) {
                    if (result.State == DownloadRunState.Completed) {
                        // Moves to Preparing for the next object, or to Completed after the last
                        // one.
                        completed.Add(result); index = checked(index + 1); state = index < queue.Count ? DownloadRunState.Preparing : DownloadRunState.Completed;
                    } else {
                        state = result.State;
                        // Paused and Failed leave terminal null, so Finished is not raised and
                        // Resume can retry the same index; the deferred snapshot reports the stop
                        // instead.
                        if (result.State == DownloadRunState.Paused || result.State == DownloadRunState.Failed) break;
                        if (result.State == DownloadRunState.Cancelled) { terminal = MakePlanResult(DownloadRunState.Cancelled, result.ErrorMessage); break; }
                        // Any other engine state is reported as a failed plan.
                        terminal = MakePlanResult(DownloadRunState.Failed, result.ErrorMessage); state = DownloadRunState.Failed; break;
                    }
                }
            }
        } catch (Exception exception) {
            lock (sync) { state = DownloadRunState.Failed; terminal = MakePlanResult(DownloadRunState.Failed, exception.Message); }
        } finally {
            lock (sync) {
                worker = null;
                // A cancel that arrived while this run ended without Completed or Cancelled starts
                // one more worker on the same index with control still signalled; this run's
                // deferred snapshot and result are dropped, and the new run cannot restart again.
                if (cancelPending && cancelCleanupAttempts == 0 && queue != null && index < queue.Count && state != DownloadRunState.Completed && state != DownloadRunState.Cancelled) {
                    deferredTerminalProgress = null;
                    terminal = null;
                    cancelCleanupAttempts = 1;
                    state = DownloadRunState.Preparing;
                    StartWorkerLocked();
                    restartForOwnershipCleanup = true;
                } else {
                    deferred = deferredTerminalProgress;
                    deferredTerminalProgress = null;
                    cancelPending = false;
                }
            }
        }
        // The replacement worker owns reporting, so this thread raises nothing.
        if (restartForOwnershipCleanup) return;
        if (deferred != null) RaiseProgress(deferred);
        if (terminal != null) RaiseFinished(terminal);
    }

    /// <summary>
    /// Mutates the engine's snapshot in place to add the queue position.
    /// </summary>
    private void OnProgress(DownloadProgressSnapshot snapshot, int queueIndex, int queueCount) {
        snapshot.QueueIndex = queueIndex;
        snapshot.QueueCount = queueCount;
        lock (sync) {
            if (snapshot.State == DownloadRunState.Paused || snapshot.State == DownloadRunState.Failed) {
                deferredTerminalProgress = snapshot;
                return;
            }
            // Keeps Pausing from being overwritten by a late progress state, and leaves the run's
            // Completed state to Run, since a Completed snapshot covers only one object.
            if (state != DownloadRunState.Pausing && snapshot.State != DownloadRunState.Completed) state = snapshot.State;
        }
        RaiseProgress(snapshot);
    }

    private void RaiseProgress(DownloadProgressSnapshot snapshot) {
        // Copies the delegate first, so an unsubscribe between the check and the call cannot cause
        // a null call.
        Action<DownloadProgressSnapshot> handler = Progress;
        if (handler != null) handler(snapshot);
    }

    /// <summary>
    /// Called under sync; the copy means later runs cannot change a result already handed out.
    /// </summary>
    private DownloadPlanResult MakePlanResult(DownloadRunState resultState, string error) {
        DownloadPlanResult result = new DownloadPlanResult();
        result.State = resultState; result.ErrorMessage = error; result.Objects.AddRange(completed); return result;
    }
    private void RaiseFinished(DownloadPlanResult result) {
        Action<DownloadPlanResult> handler = Finished;
        if (handler != null) handler(result);
    }
    private bool IsWorkerActive() { return worker != null && worker.IsAlive; }
    private void ThrowIfDisposed() { if (disposed) throw new ObjectDisposedException("DownloadPlanRunner"); }
    /// <summary>
    /// Does not wait for or abort the worker; it only requests a pause. Afterwards Start and Resume
    /// throw, while Pause and Cancel still act.
    /// </summary>
    public void Dispose() {
        lock (sync) {
            if (disposed) return;
            disposed = true;
            if (control != null) control.RequestPause();
        }
    }
    /// <summary>
    /// Binds engine reports to the queue slot they belong to.
    /// </summary>
    private sealed class QueueObserver : IDownloadObserver {
        private readonly DownloadPlanRunner owner;
        private readonly int index;
        private readonly int count;
        internal QueueObserver(DownloadPlanRunner owner, int index, int count) { this.owner = owner; this.index = index; this.count = count; }
        public void Report(DownloadProgressSnapshot snapshot) { owner.OnProgress(snapshot, index, count); }
    }
}
}
