using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SEOTool.Models;

namespace SEOTool.Services;

/// <summary>
/// Adaptive Resource Manager tracking Process CPU, Working Set Memory, concurrent writer queue backlogs
/// and Http 429 / 5xx status codes to automatically scale up/down worker counts, delay times, and track latency.
/// </summary>
public class CrawlerResourceManager
{
    private readonly CrawlMode _crawlMode;
    private readonly int _minWorkers;
    private readonly int _maxWorkers;
    private int _currentConcurrency;
    private readonly SemaphoreSlim _concurrencySemaphore;

    private readonly Process _currentProcess;
    private TimeSpan _lastCpuTime;
    private DateTime _lastCpuSampleTime;
    private double _lastCpuUsagePercent;

    private int _recent429Count;
    private int _recent5xxCount;
    private int _totalRequestsSinceCheck;
    private volatile int _queueDepth;
    private volatile int _databaseBacklog;
    private double _emaLatencyMs = 200.0;
    private DateTime _lastAdjustmentTime = DateTime.UtcNow;
    private DateTime _throttleUntilUtc = DateTime.MinValue;
    private readonly object _metricsLock = new();

    public CrawlMode Mode => _crawlMode;
    public int CurrentConcurrency => _currentConcurrency;
    public int MinWorkers => _minWorkers;
    public int MaxWorkers => _maxWorkers;
    public int QueueDepth => _queueDepth;
    public int DatabaseBacklog => _databaseBacklog;

    public CrawlerResourceManager(CrawlMode mode = CrawlMode.Balanced)
    {
        _crawlMode = mode;
        // Unknown modes fall back to the Balanced range of 3 to 5 workers.
        _minWorkers = mode switch
        {
            CrawlMode.DeepAudit => 2,
            CrawlMode.Balanced => 3,
            CrawlMode.Fast => 6,
            _ => 3
        };

        _maxWorkers = mode switch
        {
            CrawlMode.DeepAudit => 3,
            CrawlMode.Balanced => 5,
            CrawlMode.Fast => 8,
            _ => 5
        };

        // Starts at the minimum and changes only through the adaptive evaluation.
        _currentConcurrency = _minWorkers;
        // Semaphore permits follow _currentConcurrency, so at most that many slots (never more than
        // _maxWorkers) can be held at once.
        _concurrencySemaphore = new SemaphoreSlim(_minWorkers, _maxWorkers);

        _currentProcess = Process.GetCurrentProcess();
        _lastCpuTime = _currentProcess.TotalProcessorTime;
        _lastCpuSampleTime = DateTime.UtcNow;
    }

    public void UpdateQueueDepth(int depth) => _queueDepth = depth;
    public void UpdateDatabaseBacklog(int backlog) => _databaseBacklog = backlog;

    /// <summary>
    /// Tracks completed HTTP request statuses and latency, triggering an adaptive worker scaling check
    /// every 15 requests or after 4 seconds.
    /// </summary>
    public void RegisterRequestResult(int statusCode, double latencyMs)
    {
        lock (_metricsLock)
        {
            _totalRequestsSinceCheck++;
            // Exponential average that gives the new sample a weight of 0.15, starting from 200
            // ms. A 1000 ms sample moves 200 to 320.
            _emaLatencyMs = _emaLatencyMs * 0.85 + latencyMs * 0.15;

            if (statusCode == 429)
            {
                _recent429Count++;
                // Each 429 resets the window to 2.5 s from now. Repeated 429s extend the window
                // rather than adding to it.
                _throttleUntilUtc = DateTime.UtcNow.AddSeconds(2.5);
            }
            else if (statusCode >= 500)
            {
                _recent5xxCount++;
            }

            // The evaluation runs under the lock, so adjustments and counter resets are serialized
            // with registration. The 4 s condition is only checked when a request arrives.
            if (_totalRequestsSinceCheck >= 15 || (DateTime.UtcNow - _lastAdjustmentTime).TotalSeconds >= 4.0)
            {
                EvaluateAdaptiveConcurrency();
            }
        }
    }

    public double GetCurrentCpuUsagePercent()
    {
        try
        {
            var now = DateTime.UtcNow;
            var timeDiff = (now - _lastCpuSampleTime).TotalMilliseconds;
            // Samples at most every 500 ms and otherwise returns the last value. The result is
            // normalized over all cores, so 2000 ms of CPU in 1000 ms on 4 cores gives 50%.
            if (timeDiff >= 500)
            {
                _currentProcess.Refresh();
                var currentCpuTime = _currentProcess.TotalProcessorTime;
                var cpuDiff = (currentCpuTime - _lastCpuTime).TotalMilliseconds;

                _lastCpuUsagePercent = Math.Clamp(cpuDiff / (timeDiff * Environment.ProcessorCount) * 100.0, 0, 100);
                _lastCpuTime = currentCpuTime;
                _lastCpuSampleTime = now;
            }
        }
        catch { }
        return _lastCpuUsagePercent;
    }

    public double GetWorkingSetMemoryMb()
    {
        try
        {
            _currentProcess.Refresh();
            return _currentProcess.WorkingSet64 / (1024.0 * 1024.0);
        }
        catch
        {
            // The fallback measures only the managed heap, which is usually smaller than the
            // working set.
            return GC.GetTotalMemory(false) / (1024.0 * 1024.0);
        }
    }

    /// <summary>
    /// Constraint evaluator ensuring pool concurrency is scaled down upon 429s, repeated 5xx errors, high CPU/memory usage, or backlog.
    /// </summary>
    private void EvaluateAdaptiveConcurrency()
    {
        var cpu = GetCurrentCpuUsagePercent();
        var memMb = GetWorkingSetMemoryMb();
        bool is429 = _recent429Count > 0;
        // One 429 in the window is enough to scale down, but 5xx errors need at least three.
        bool is5xx = _recent5xxCount > 2;
        bool isBacklog = _databaseBacklog > 80;
        bool isCpuOver = cpu > 65.0;
        bool isMemOver = memMb > 700.0;

        // Moves at most one worker per evaluation. Between the thresholds, for example CPU at 55%,
        // concurrency stays where it is.
        if (is429 || is5xx || isBacklog || isCpuOver || isMemOver)
        {
            if (_currentConcurrency > _minWorkers)
            {
                Interlocked.Decrement(ref _currentConcurrency);
                // Withdraw one permit as soon as a slot becomes free.
                _ = _concurrencySemaphore.WaitAsync();
            }
        }
        else if (cpu < 50.0 && memMb < 550.0 && _emaLatencyMs < 600.0 && !isBacklog)
        {
            if (_currentConcurrency < _maxWorkers)
            {
                Interlocked.Increment(ref _currentConcurrency);
                _concurrencySemaphore.Release();
            }
        }

        // Window counters reset whether or not concurrency changed.
        _recent429Count = 0;
        _recent5xxCount = 0;
        _totalRequestsSinceCheck = 0;
        _lastAdjustmentTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Awaits backpressure delays (429 backoff, database write backlog pause, and polite mode pacing).
    /// </summary>
    public async Task WaitBackpressureAsync(CancellationToken ct)
    {
        // 1. Honor active 429 throttle backoff timings
        if (DateTime.UtcNow < _throttleUntilUtc)
        {
            var waitTime = _throttleUntilUtc - DateTime.UtcNow;
            if (waitTime.TotalMilliseconds > 0)
            {
                // The wait is capped at 5000 ms.
                await Task.Delay((int)Math.Min(5000, waitTime.TotalMilliseconds), ct).ConfigureAwait(false);
            }
        }

        // 2. Database write backlog backpressure pause
        if (_databaseBacklog > 80)
        {
            await Task.Delay(100, ct).ConfigureAwait(false);
        }

        // 3. Crawl politeness delay
        int politeDelayMs = _crawlMode switch
        {
            CrawlMode.DeepAudit => 150,
            CrawlMode.Balanced => 60,
            CrawlMode.Fast => 15,
            _ => 60
        };

        // The three delays add up. In Fast mode with an active 429 window and a backlog, one call
        // can wait about 2500 + 100 + 15 ms.
        if (politeDelayMs > 0)
        {
            await Task.Delay(politeDelayMs, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Bounds the active thread concurrency of the scanning pool.
    /// </summary>
    public async Task<IDisposable> AcquireWorkerSlotAsync(CancellationToken ct)
    {
        await _concurrencySemaphore.WaitAsync(ct).ConfigureAwait(false);
        return new WorkerSlotReleaser(_concurrencySemaphore);
    }

    private sealed class WorkerSlotReleaser : IDisposable
    {
        private SemaphoreSlim? _semaphore;
        public WorkerSlotReleaser(SemaphoreSlim semaphore) => _semaphore = semaphore;
        /// <summary>
        /// Exchange makes Dispose idempotent, so a second call releases nothing and cannot
        /// over-release the semaphore.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _semaphore, null)?.Release();
    }
}
