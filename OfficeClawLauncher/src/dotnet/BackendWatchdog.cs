/*
 * Supervises a launcher-started backend host from the desktop app: a background loop waits
 * ProbeInterval, GETs {api_url}/health, and classifies the reply as healthy, identity mismatch or
 * failure. Failures accumulate in a counter that HandleProbeResult feeds to MaybeTriggerRestart,
 * which starts AttemptRestartAsync once its thresholds are met. NotifyServiceHostExited enters the
 * same restart path directly when the host process exits. Restarts run one at a time under the
 * _isRestarting flag, are limited by a sliding-window budget, wait through a backoff sequence, and
 * then call the injected restart delegate. Start must run first, and it only arms the loop when
 * the launcher started the services itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Desktop-only backend self-heal watchdog.
///
/// The watchdog lives in the C# desktop app layer and supervises the
/// `OfficeClawServiceHost` child process.
///
/// Responsibilities:
///   - Probe the resolved api_url /health on a ProbeInterval timer.
///   - Record an observable state machine (Healthy / Degraded / Restarting / Failed / Disabled).
///   - Trigger a bounded restart when the service host exits unexpectedly or
///     consecutive health probes fail.
///   - Produce observable `watchdog_state` and event logs.
/// </summary>
internal sealed class BackendWatchdog : IDisposable
{
    /// <summary>
    /// Healthy needs HTTP 200 plus both body matches; IdentityMismatch means 200 but the body lacks
    /// the status or service marker; Failed covers everything else, including an unresolved URL.
    /// </summary>
    private enum HealthProbeOutcome { Healthy, IdentityMismatch, Failed }

    /// <summary>
    /// Detail carries the raw body for IdentityMismatch, the error or status text for Failed, and
    /// null for Healthy; it is truncated only when logged.
    /// </summary>
    private struct HealthProbeResult
    {
        public HealthProbeOutcome Outcome;
        public string Url;
        public string Detail;

        public HealthProbeResult(HealthProbeOutcome outcome, string url, string detail)
        {
            Outcome = outcome;
            Url = url;
            Detail = detail;
        }
    }

    private readonly BackendWatchdogOptions _options;
    /// <summary>
    /// Read fresh on each probe, so a changed api_url takes effect on the next cycle.
    /// </summary>
    private readonly Func<string> _apiUrlProvider;
    private readonly Func<string> _runtimeStatePathProvider;
    private readonly Func<bool> _isShuttingDownProvider;
    /// <summary>
    /// Consulted at Start, on host exit and before each restart; when it returns false the watchdog
    /// stays passive.
    /// </summary>
    private readonly Func<bool> _isServiceStartedByLauncherProvider;
    private readonly Func<bool> _isServiceHostAliveProvider;
    /// <summary>
    /// Injected recovery action; it receives the restart reason and the loop token, and its bool
    /// result decides between Healthy and Degraded or Failed.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<bool>> _restartAsync;
    private readonly Action<string> _logger;
    private readonly object _stateLock = new object();
    /// <summary>
    /// Start times of restarts still inside RestartWindow; it is only touched while the
    /// _isRestarting flag is held, so two restarts never change it at once.
    /// </summary>
    private readonly List<DateTime> _restartHistoryUtc = new List<DateTime>();

    private CancellationTokenSource _cts;
    /// <summary>
    /// Copied from _cts so that restart backoff and the restart delegate observe the same
    /// cancellation as the probe loop.
    /// </summary>
    private CancellationToken _loopToken;
    private Task _loopTask;
    private int _isRestarting; // 0/1 — kept as int for Interlocked
    private BackendWatchdogState _state;
    /// <summary>
    /// Counts probe failures in a row; it is reset by a healthy probe or a successful restart and
    /// compared against both thresholds in MaybeTriggerRestart.
    /// </summary>
    private int _consecutiveFailures;
    private bool _disposed;

    // Identity check: response body must contain `"service":"officeclaw-api"`
    // AND `"status":"ok"`. The body is matched with regexes rather than JSON-parsed.
    private static readonly Regex IdentityRegex = new Regex(
        "\"service\"\\s*:\\s*\"office-?claw-?api\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex StatusOkRegex = new Regex(
        "\"status\"\\s*:\\s*\"ok\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public BackendWatchdog(
        BackendWatchdogOptions options,
        Func<string> apiUrlProvider,
        Func<string> runtimeStatePathProvider,
        Func<bool> isShuttingDownProvider,
        Func<bool> isServiceStartedByLauncherProvider,
        Func<bool> isServiceHostAliveProvider,
        Func<string, CancellationToken, Task<bool>> restartAsync,
        Action<string> logger)
    {
        // Every dependency is required; the watchdog starts Disabled and only leaves that state in
        // Start.
        if (options == null) throw new ArgumentNullException("options");
        if (apiUrlProvider == null) throw new ArgumentNullException("apiUrlProvider");
        if (runtimeStatePathProvider == null) throw new ArgumentNullException("runtimeStatePathProvider");
        if (isShuttingDownProvider == null) throw new ArgumentNullException("isShuttingDownProvider");
        if (isServiceStartedByLauncherProvider == null) throw new ArgumentNullException("isServiceStartedByLauncherProvider");
        if (isServiceHostAliveProvider == null) throw new ArgumentNullException("isServiceHostAliveProvider");
        if (restartAsync == null) throw new ArgumentNullException("restartAsync");
        if (logger == null) throw new ArgumentNullException("logger");
        _options = options;
        _apiUrlProvider = apiUrlProvider;
        _runtimeStatePathProvider = runtimeStatePathProvider;
        _isShuttingDownProvider = isShuttingDownProvider;
        _isServiceStartedByLauncherProvider = isServiceStartedByLauncherProvider;
        _isServiceHostAliveProvider = isServiceHostAliveProvider;
        _restartAsync = restartAsync;
        _logger = logger;
        _state = BackendWatchdogState.Disabled;
    }

    /// <summary>Snapshot of the current state. Thread-safe.</summary>
    public BackendWatchdogState State
    {
        get
        {
            lock (_stateLock) { return _state; }
        }
    }

    /// <summary>True while a restart attempt is in flight. Thread-safe.</summary>
    public bool IsRestarting
    {
        // CompareExchange with equal values serves as an atomic read of the flag.
        get { return Interlocked.CompareExchange(ref _isRestarting, 0, 0) != 0; }
    }

    /// <summary>Start the periodic probe loop. Idempotent.</summary>
    public void Start()
    {
        if (_disposed) return;
        // A non-null _cts means Start already ran; Stop leaves _cts set, so calling Start again
        // after Stop does not rearm the loop.
        if (_cts != null) return;
        // When the services were not launched here, no loop is created, so later
        // NotifyServiceHostExited calls also return early on the null _cts.
        if (!_isServiceStartedByLauncherProvider())
        {
            LogEvent("watchdog_disabled_external_services", null);
            TransitionTo(BackendWatchdogState.Disabled, "external_services");
            return;
        }

        _cts = new CancellationTokenSource();
        _loopToken = _cts.Token;
        // The first transition out of Disabled assumes the host is up; the first probe only runs
        // after one ProbeInterval.
        TransitionTo(BackendWatchdogState.Healthy, "initial_ready");
        LogEvent(
            "watchdog_started",
            new[]
            {
                "interval=" + _options.ProbeInterval.TotalSeconds.ToString("F1") + "s",
                "timeout=" + _options.ProbeTimeout.TotalMilliseconds.ToString("F0") + "ms",
                "failureThreshold=" + _options.FailureThreshold,
                "apiUrl=" + (_apiUrlProvider() ?? ""),
            });

        // Task.Run keeps the loop off the caller's thread; the token is passed explicitly so the
        // loop only sees this session's cancellation.
        _loopTask = Task.Run(() => ProbeLoopAsync(_loopToken));
    }

    /// <summary>Stop the probe loop. Safe from any thread.</summary>
    public void Stop()
    {
        if (_cts == null) return;
        // Cancel interrupts the loop's Task.Delay and any restart backoff; the wait is capped at 2
        // seconds and its errors are discarded, so Stop cannot hang or throw.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        Task task = _loopTask;
        if (task != null)
        {
            try { task.Wait(TimeSpan.FromSeconds(2)); } catch { }
        }
        LogEvent("watchdog_stopped", null);
    }

    /// <summary>
    /// Notify the watchdog that OfficeClawServiceHost exited. The watchdog
    /// decides whether to attempt a restart.
    /// </summary>
    public void NotifyServiceHostExited(int exitCode)
    {
        if (_disposed) return;
        if (_cts == null) return;
        // Checks run in order: app shutdown, exits caused by the watchdog's own restart, then
        // externally managed services; only an exit passing all three is treated as unexpected.
        if (_isShuttingDownProvider())
        {
            LogEvent("service_host_exited", new[] { "exitCode=" + exitCode, "reason=app_shutdown" });
            return;
        }
        if (IsRestarting)
        {
            LogEvent("service_host_exited", new[] { "exitCode=" + exitCode, "reason=watchdog_initiated_restart" });
            return;
        }
        if (!_isServiceStartedByLauncherProvider())
        {
            LogEvent("service_host_exited", new[] { "exitCode=" + exitCode, "reason=external_services" });
            return;
        }
        LogEvent("service_host_exited", new[] { "exitCode=" + exitCode, "reason=unexpected" });
        TransitionTo(BackendWatchdogState.Degraded, "service_host_exit");
        // Skips the failure thresholds entirely: a dead host goes straight to the budgeted restart
        // path.
        FireAndForget(AttemptRestartAsync("service_host_exit"));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // _disposed is set before Stop so Start and NotifyServiceHostExited become no-ops even
        // while Stop is waiting.
        try { Stop(); } catch { }
        if (_cts != null)
        {
            try { _cts.Dispose(); } catch { }
            _cts = null;
        }
    }

    private async Task ProbeLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes before the probe, so cancellation during the wait ends the
                    // loop without a final probe.
                    await Task.Delay(_options.ProbeInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                if (cancellationToken.IsCancellationRequested) return;
                if (_isShuttingDownProvider()) return;
                // Probes are skipped while a restart is in flight, so a host that is being
                // restarted on purpose does not add failures.
                if (IsRestarting) continue;

                HealthProbeResult result = await ProbeHealthAsync(cancellationToken).ConfigureAwait(false);
                // A cancellation that lands while a probe runs discards its result instead of
                // changing state.
                if (cancellationToken.IsCancellationRequested) return;
                HandleProbeResult(result);
            }
        }
        catch (Exception ex)
        {
            // Any unexpected error ends the loop for good after logging; the watchdog then keeps
            // its last state without probing.
            LogEvent("watchdog_loop_error", new[] { "type=" + ex.GetType().Name, "message=" + Truncate(ex.Message, 200) });
        }
    }

    private void HandleProbeResult(HealthProbeResult result)
    {
        switch (result.Outcome)
        {
            case HealthProbeOutcome.Healthy:
                // Recovery without a restart: the log records how many failures came before it,
                // and then the counter resets.
                if (_consecutiveFailures > 0)
                {
                    LogEvent("health_ok_after_failures", new[] { "previousFailures=" + _consecutiveFailures });
                }
                _consecutiveFailures = 0;
                TransitionTo(BackendWatchdogState.Healthy, "health_ok");
                break;
            case HealthProbeOutcome.IdentityMismatch:
                _consecutiveFailures++;
                LogEvent(
                    "health_identity_mismatch",
                    new[]
                    {
                        "url=" + result.Url,
                        "failureCount=" + _consecutiveFailures,
                        "snippet=" + Truncate(result.Detail, 120),
                    });
                MaybeTriggerRestart("identity_mismatch");
                break;
            case HealthProbeOutcome.Failed:
                _consecutiveFailures++;
                // Only the first failure in a run logs the URL and reason; later ones log just the
                // count to keep the log short.
                if (_consecutiveFailures == 1)
                {
                    LogEvent(
                        "health_failed",
                        new[] { "url=" + result.Url, "reason=" + Truncate(result.Detail, 200) });
                }
                else
                {
                    LogEvent("health_failed", new[] { "failureCount=" + _consecutiveFailures });
                }
                MaybeTriggerRestart("health_threshold");
                break;
        }
    }

    /// <summary>
    /// Example with FailureThreshold 3 and LiveHostFailureThreshold 6: while the host process is
    /// alive, failures 3, 4 and 5 are deferred (logged once at 3) and failure 6 triggers a restart;
    /// if the host is dead, failure 3 restarts immediately. When LiveHostFailureThreshold is not
    /// above FailureThreshold, no deferral ever happens.
    /// </summary>
    private void MaybeTriggerRestart(string reason)
    {
        if (_consecutiveFailures < _options.FailureThreshold) return;
        if (IsRestarting) return;
        // Marked Degraded even when the restart is deferred, so a live but unhealthy host shows in
        // the state.
        TransitionTo(BackendWatchdogState.Degraded, reason);
        if (_isServiceHostAliveProvider()
            && _consecutiveFailures < _options.LiveHostFailureThreshold)
        {
            if (_consecutiveFailures == _options.FailureThreshold)
            {
                LogEvent(
                    "restart_deferred",
                    new[]
                    {
                        "reason=" + reason,
                        "failureCount=" + _consecutiveFailures,
                        "liveHostFailureThreshold=" + _options.LiveHostFailureThreshold,
                        "serviceHost=alive",
                    });
            }
            return;
        }
        FireAndForget(AttemptRestartAsync(reason));
    }

    private async Task AttemptRestartAsync(string reason)
    {
        if (_isShuttingDownProvider()) return;
        if (!_isServiceStartedByLauncherProvider())
        {
            LogEvent("restart_skipped", new[] { "reason=external_services" });
            return;
        }
        // Atomically claims the restart slot; a second caller, such as a probe threshold and a
        // host exit arriving together, returns here and leaves the running restart alone.
        if (Interlocked.CompareExchange(ref _isRestarting, 1, 0) != 0) return;
        try
        {
            // The budget is spent before the backoff, so a restart cancelled during backoff still
            // counts against the window.
            if (!ConsumeRestartBudget())
            {
                TransitionTo(BackendWatchdogState.Failed, "budget_exhausted");
                LogEvent(
                    "budget_exhausted",
                    new[]
                    {
                        "max=" + _options.MaxRestartsPerWindow,
                        "windowSec=" + (int)_options.RestartWindow.TotalSeconds,
                    });
                return;
            }
            // The budget entry just added makes Count at least 1, so the first restart in a window
            // uses index 0. With a sequence of [1s, 5s, 15s], the third restart in the window
            // waits 15s, and a fifth is clamped to the last entry, also 15s.
            int attemptIndex = Math.Max(0, _restartHistoryUtc.Count - 1);
            TimeSpan backoff = _options.BackoffSequence == null || _options.BackoffSequence.Length == 0
                ? TimeSpan.Zero
                : _options.BackoffSequence[Math.Min(attemptIndex, _options.BackoffSequence.Length - 1)];
            TransitionTo(BackendWatchdogState.Restarting, reason);
            LogEvent(
                "restart_started",
                new[]
                {
                    "reason=" + reason,
                    "attempt=" + (attemptIndex + 1),
                    "backoffMs=" + (int)backoff.TotalMilliseconds,
                    "failureCount=" + _consecutiveFailures,
                    "recoveryUnit=service_host",
                });
            if (backoff > TimeSpan.Zero)
            {
                // Cancellation by Stop abandons the restart quietly; the finally block still
                // clears the flag.
                try { await Task.Delay(backoff, _loopToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
            if (_isShuttingDownProvider()) return;

            DateTime startUtc = DateTime.UtcNow;
            bool succeeded = false;
            try
            {
                // An exception from the delegate is logged and treated as a plain failure, so the
                // flag is still released below.
                succeeded = await _restartAsync(reason, _loopToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogEvent("restart_failed", new[] { "type=" + ex.GetType().Name, "message=" + Truncate(ex.Message, 200) });
                succeeded = false;
            }
            TimeSpan elapsed = DateTime.UtcNow - startUtc;

            if (succeeded)
            {
                _consecutiveFailures = 0;
                TransitionTo(BackendWatchdogState.Healthy, "restart_succeeded");
                LogEvent("restart_succeeded", new[] { "elapsedMs=" + (int)elapsed.TotalMilliseconds });
            }
            else
            {
                // Count includes this attempt, so a failure of the last allowed attempt in the
                // window is final: the state becomes Failed, though a later healthy probe can
                // still return it to Healthy.
                if (_restartHistoryUtc.Count >= _options.MaxRestartsPerWindow)
                {
                    TransitionTo(BackendWatchdogState.Failed, "restart_failed_budget");
                    LogEvent(
                        "restart_failed",
                        new[] { "elapsedMs=" + (int)elapsed.TotalMilliseconds, "final=true" });
                }
                else
                {
                    TransitionTo(BackendWatchdogState.Degraded, "restart_failed");
                    LogEvent(
                        "restart_failed",
                        new[] { "elapsedMs=" + (int)elapsed.TotalMilliseconds, "final=false" });
                }
            }
        }
        finally
        {
            // Cleared in every outcome, including the early returns for budget exhaustion,
            // shutdown and cancellation, so probing and exit handling resume.
            Interlocked.Exchange(ref _isRestarting, 0);
        }
    }

    /// <summary>
    /// Sliding window: with MaxRestartsPerWindow 3 and RestartWindow 10 minutes, restarts at
    /// minutes 0, 2 and 4 fill the budget and a request at minute 5 is refused. At minute 10.5 the
    /// minute-0 entry is pruned, so one more is allowed.
    /// </summary>
    private bool ConsumeRestartBudget()
    {
        DateTime now = DateTime.UtcNow;
        DateTime windowStart = now - _options.RestartWindow;
        _restartHistoryUtc.RemoveAll(t => t < windowStart);
        if (_restartHistoryUtc.Count >= _options.MaxRestartsPerWindow) return false;
        _restartHistoryUtc.Add(now);
        return true;
    }

    /// <summary>
    /// Runs the blocking request on the thread pool; the token only keeps the work from starting,
    /// so a request already sent runs until ProbeTimeout. Every exception becomes a Failed result,
    /// so the caller never sees a throw from the request.
    /// </summary>
    private Task<HealthProbeResult> ProbeHealthAsync(CancellationToken cancellationToken)
    {
        // Use Task.Run + synchronous HttpWebRequest to stay within the .NET
        // Framework 4.x surface targeted by the launcher (no System.Net.Http).
        return Task.Run(
            () =>
            {
                string baseUrl = _apiUrlProvider();
                if (string.IsNullOrWhiteSpace(baseUrl))
                {
                    return new HealthProbeResult(HealthProbeOutcome.Failed, "<no api url>", "api_url_unresolved");
                }
                string url = baseUrl.TrimEnd('/') + "/health";
                try
                {
                    if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        LauncherForm.EnsureLocalCertValidationBypassInstalled();
                    }
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    // The same ProbeTimeout, in milliseconds, bounds both getting the response and
                    // reading the body stream.
                    req.Timeout = (int)_options.ProbeTimeout.TotalMilliseconds;
                    req.ReadWriteTimeout = (int)_options.ProbeTimeout.TotalMilliseconds;
                    req.UserAgent = "OfficeClawDesktop/Watchdog";
                    // KeepAlive off makes each probe open a new connection instead of reusing a
                    // pooled one.
                    req.KeepAlive = false;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        // GetResponse throws WebException for error statuses, so this branch sees
                        // other non-200 codes such as 204.
                        if (resp.StatusCode != HttpStatusCode.OK)
                        {
                            return new HealthProbeResult(HealthProbeOutcome.Failed, url, "http_status=" + (int)resp.StatusCode);
                        }
                        string body = ReadResponseBody(resp);
                        if (!HasOfficeClawApiIdentity(body))
                        {
                            return new HealthProbeResult(HealthProbeOutcome.IdentityMismatch, url, body);
                        }
                        return new HealthProbeResult(HealthProbeOutcome.Healthy, url, null);
                    }
                }
                catch (WebException ex)
                {
                    return new HealthProbeResult(
                        HealthProbeOutcome.Failed,
                        url,
                        "WebException:" + ex.Status + ":" + ex.Message);
                }
                catch (Exception ex)
                {
                    return new HealthProbeResult(
                        HealthProbeOutcome.Failed,
                        url,
                        ex.GetType().Name + ":" + ex.Message);
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Any read error yields an empty string, which HasOfficeClawApiIdentity then reports as a
    /// mismatch; a null stream reads as empty.
    /// </summary>
    private static string ReadResponseBody(HttpWebResponse response)
    {
        try
        {
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
        catch { return ""; }
    }

    /// <summary>
    /// Both markers may appear anywhere in the body, in any order and case; the service pattern
    /// also accepts spellings such as 'officeclawapi' or 'office-claw-api'.
    /// </summary>
    private static bool HasOfficeClawApiIdentity(string body)
    {
        if (string.IsNullOrEmpty(body)) return false;
        if (!StatusOkRegex.IsMatch(body)) return false;
        return IdentityRegex.IsMatch(body);
    }

    /// <summary>
    /// A transition to the current state returns without logging, so repeated healthy probes do not
    /// flood the log; the log call sits outside the lock.
    /// </summary>
    private void TransitionTo(BackendWatchdogState next, string reason)
    {
        BackendWatchdogState previous;
        lock (_stateLock)
        {
            previous = _state;
            if (previous == next) return;
            _state = next;
        }
        LogEvent("watchdog_state", new[] { "from=" + previous, "to=" + next, "reason=" + (reason ?? "") });
    }

    /// <summary>
    /// Exceptions from building the line or from the logger are swallowed, so logging never breaks
    /// the probe loop or a restart.
    /// </summary>
    private void LogEvent(string evt, string[] fields)
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[watchdog] event=").Append(evt);
            if (fields != null)
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    sb.Append(' ').Append(fields[i]);
                }
            }
            _logger(sb.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Null or empty input yields empty; past max the cut gets '...', so a 250-character message at
    /// max 200 becomes 203 characters.
    /// </summary>
    private static string Truncate(string value, int max)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (value.Length <= max) return value;
        return value.Substring(0, max) + "...";
    }

    /// <summary>
    /// The continuation runs only for faulted tasks and reads Exception to mark it observed, so a
    /// throw from a restart is neither rethrown nor reported as unobserved.
    /// </summary>
    private static void FireAndForget(Task task)
    {
        if (task == null) return;
        task.ContinueWith(
            t => { var ignored = t.Exception; },
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
    }
}
