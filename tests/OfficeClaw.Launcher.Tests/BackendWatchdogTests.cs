/*
 * Drives a real BackendWatchdog against an HttpListener on a free loopback port, which answers
 * every request with the current _body or with 500 when it is null. Each test flips the volatile
 * fields behind the watchdog's delegates to act as a dead host, shutdown or external services. The
 * restart delegate counts its calls, and when it reports success it makes the body healthy again.
 * Assertions count log lines containing fragments, polling with WaitUntil where timed probes drive
 * the outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public sealed class BackendWatchdogTests : IDisposable
{
    private const string HealthyBody = "{\"service\":\"officeclaw-api\",\"status\":\"ok\"}";
    private static readonly TimeSpan ShortInterval = TimeSpan.FromMilliseconds(50);

    private readonly HttpListener _server = new HttpListener();
    private readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
    /// <summary>
    /// Initialized before the constructor runs, so the prefix registered there uses this port.
    /// </summary>
    private readonly string _apiUrl = "http://127.0.0.1:" + FreePort() + "/";
    private volatile string _body = HealthyBody; // null answers 500
    private volatile bool _hostAlive = true;
    private volatile bool _startedByLauncher = true;
    private volatile bool _shuttingDown;
    private volatile bool _restartAnswer = true;
    /// <summary>
    /// Incremented by Serve for every request, whatever its path.
    /// </summary>
    private int _probes;
    private int _restarts;
    private BackendWatchdog _watchdog;

    public BackendWatchdogTests()
    {
        _server.Prefixes.Add(_apiUrl);
        _server.Start();
        // Serve loops on a background task until Dispose closes the listener.
        Task.Run(() => Serve());
    }

    public void Dispose()
    {
        if (_watchdog != null) _watchdog.Dispose();
        _server.Close();
    }

    [Fact]
    public void HealthyOnlyForTheOfficeClawApiIdentityWithStatusOk()
    {
        // A threshold of 100 keeps mismatches from reaching a restart during this test.
        StartWatchdog(new BackendWatchdogOptions { ProbeInterval = ShortInterval, FailureThreshold = 100 });
        Assert.True(WaitUntil(() => _probes >= 3));
        Assert.Equal(BackendWatchdogState.Healthy, _watchdog.State);
        // Healthy answers before any failure leave no health_ line.
        Assert.DoesNotContain(_log, line => line.Contains("event=health_"));

        _body = "{\"service\":\"other-api\",\"status\":\"ok\"}";
        Assert.True(WaitUntil(() => Count("event=health_identity_mismatch") > 0));
        _body = HealthyBody;
        Assert.True(WaitUntil(() => Count("event=health_ok_after_failures") > 0));
        int mismatches = Count("event=health_identity_mismatch");
        // The right service with a status other than ok still counts as a mismatch, so the count
        // must rise past the earlier value.
        _body = "{\"service\":\"officeclaw-api\",\"status\":\"starting\"}";
        Assert.True(WaitUntil(() => Count("event=health_identity_mismatch") > mismatches));
    }

    [Fact]
    public void FailuresDegradeAndTheRestartWaitsLongerWhileTheHostIsAlive()
    {
        _body = null;
        StartWatchdog(new BackendWatchdogOptions { ProbeInterval = ShortInterval, FailureThreshold = 2, LiveHostFailureThreshold = 4 });
        Assert.True(WaitUntil(() => Count("event=restart_succeeded") == 1));
        Assert.Equal(1, Count("to=Degraded reason=health_threshold"));
        // The trailing space pins the whole number, so failureCount=2 cannot match
        // failureCount=20.
        Assert.Equal(1, Count("event=restart_deferred reason=health_threshold failureCount=2 "));
        // With the host alive, the first restart waits for 4 failures; backoffMs is 0 because
        // StartWatchdog empties the backoff sequence.
        Assert.Equal(1, Count("event=restart_started reason=health_threshold attempt=1 backoffMs=0 failureCount=4 "));

        _hostAlive = false;
        _body = null;
        Assert.True(WaitUntil(() => Count("event=restart_succeeded") == 2));
        // With the host dead, the threshold of 2 applies again, now as the second attempt.
        Assert.Equal(1, Count("attempt=2 backoffMs=0 failureCount=2 "));
        Assert.Equal(BackendWatchdogState.Healthy, _watchdog.State);
    }

    [Fact]
    public void HostExitRestartsUntilTheBudgetIsUsedUp()
    {
        // An hour between probes leaves only the exit notifications to drive the state.
        StartWatchdog(new BackendWatchdogOptions { ProbeInterval = TimeSpan.FromHours(1), MaxRestartsPerWindow = 2 });
        _restartAnswer = false;
        _watchdog.NotifyServiceHostExited(1);
        Assert.Equal(1, Count("event=service_host_exited exitCode=1 reason=unexpected"));
        Assert.Equal(BackendWatchdogState.Degraded, _watchdog.State);

        _restartAnswer = true;
        _watchdog.NotifyServiceHostExited(1);
        Assert.Equal(BackendWatchdogState.Healthy, _watchdog.State);

        _watchdog.NotifyServiceHostExited(1);
        // The first two exits used both restarts of the budget, one failed and one successful, so
        // the third reaches Failed without a third restart call.
        Assert.Equal(BackendWatchdogState.Failed, _watchdog.State);
        Assert.Equal(1, Count("to=Failed reason=budget_exhausted"));
        Assert.Equal(2, _restarts);
    }

    [Fact]
    public void NoRestartForExternalServicesOrDuringShutdown()
    {
        _startedByLauncher = false;
        StartWatchdog(new BackendWatchdogOptions { ProbeInterval = ShortInterval });
        _watchdog.NotifyServiceHostExited(1);
        Assert.Equal(BackendWatchdogState.Disabled, _watchdog.State);
        Assert.Equal(1, Count("event=watchdog_disabled_external_services"));

        _startedByLauncher = true;
        // The same watchdog is started again once the flag flips; an exit during shutdown logs
        // app_shutdown, and no restart runs anywhere in this test.
        _watchdog.Start();
        _shuttingDown = true;
        _watchdog.NotifyServiceHostExited(1);
        Assert.Equal(1, Count("reason=app_shutdown"));
        Assert.Equal(0, _restarts);
    }

    [Fact]
    public void CertificateErrorsAreAcceptedForLoopbackHostsOnly()
    {
        LauncherForm.EnsureLocalCertValidationBypassInstalled();
        RemoteCertificateValidationCallback callback = ServicePointManager.ServerCertificateValidationCallback;
        SslPolicyErrors errors = SslPolicyErrors.RemoteCertificateChainErrors;
        // WebRequest.Create only builds the request and nothing is sent; certificate and chain are
        // null because the callback decides by host.
        Assert.True(callback(WebRequest.Create("https://127.0.0.1:8443/health"), null, null, errors));
        Assert.False(callback(WebRequest.Create("https://officeclaw.example/health"), null, null, errors));
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a port; it is released before returning, so nothing
    /// holds it until the caller binds.
    /// </summary>
    internal static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static bool WaitUntil(Func<bool> condition)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            // Polls every 20 ms and gives up after 60 seconds with false, so Assert.True fails
            // instead of hanging.
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(60)) return false;
            Thread.Sleep(20);
        }
        return true;
    }

    private void StartWatchdog(BackendWatchdogOptions options)
    {
        // With no backoff entries, restarts run without delay and log backoffMs=0.
        options.BackoffSequence = new TimeSpan[0];
        _watchdog = new BackendWatchdog(
            options,
            () => _apiUrl,
            () => "backend-watchdog.state",
            () => _shuttingDown,
            () => _startedByLauncher,
            () => _hostAlive,
            (reason, cancellationToken) =>
            {
                Interlocked.Increment(ref _restarts);
                // A successful restart makes later probes healthy, as a fresh host would.
                if (_restartAnswer) _body = HealthyBody;
                return Task.FromResult(_restartAnswer);
            },
            line => _log.Enqueue(line));
        _watchdog.Start();
    }

    private int Count(string fragment)
    {
        return _log.Count(line => line.Contains(fragment));
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContext throws once Dispose closes the listener, which ends the loop.
            try { context = _server.GetContext(); } catch { return; }
            Interlocked.Increment(ref _probes);
            string body = _body;
            context.Response.StatusCode = body == null ? 500 : 200;
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
