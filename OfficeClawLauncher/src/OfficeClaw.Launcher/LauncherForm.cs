/*
 * Runs the launcher window. It starts the service host executable with the configured API URL and
 * builds a BackendWatchdog whose delegates read the form's shutdown flag and the current host
 * process. The watchdog restarts the host through RestartServiceHostAsync and logs through
 * AppendLog into the text box. Exits of the current host process are passed back to the watchdog
 * from the Exited event.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The launcher's main window: starts the OfficeClawServiceHost process and the
/// BackendWatchdog that supervises it, and shows the watchdog's log.
/// </summary>
internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Set to 1 by the first Interlocked.Exchange and never reset, so the callback is installed at
    /// most once per process.
    /// </summary>
    private static int _localCertValidationBypassInstalled; // 0/1 — kept as int for Interlocked

    private readonly TextBox _logBox = new TextBox();
    private BackendWatchdog _watchdog;
    private volatile Process _serviceHost;
    private volatile bool _isShuttingDown;

    public LauncherForm()
    {
        Text = "OfficeClaw";
        Width = 900;
        Height = 500;
        _logBox.Multiline = true;
        _logBox.ReadOnly = true;
        _logBox.ScrollBars = ScrollBars.Vertical;
        _logBox.Dock = DockStyle.Fill;
        Controls.Add(_logBox);
    }

    private static string ApiUrl
    {
        // Read on every access; a missing ApiUrl key gives null.
        get { return ConfigurationManager.AppSettings["ApiUrl"]; }
    }

    /// <summary>
    /// Lets HTTPS requests to a loopback host (the launcher's own local
    /// service) accept its certificate; any other host keeps the normal answer.
    /// Installs the callback once per process.
    /// </summary>
    internal static void EnsureLocalCertValidationBypassInstalled()
    {
        // Exchange returns the old value, so only the first caller sees 0 and goes on; the
        // assignment replaces any process-wide callback set earlier.
        if (Interlocked.Exchange(ref _localCertValidationBypassInstalled, 1) != 0) return;
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
        {
            if (errors == SslPolicyErrors.None) return true;
            HttpWebRequest request = sender as HttpWebRequest;
            return request != null && request.RequestUri.IsLoopback;
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Built in OnLoad, after the window handle exists, because AppendLog uses BeginInvoke.
        _watchdog = new BackendWatchdog(
            new BackendWatchdogOptions(),
            () => ApiUrl,
            () => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend-watchdog.state"),
            () => _isShuttingDown,
            () => _serviceHost != null,
            () =>
            {
                // Reads the volatile field once so the null check and HasExited test the same
                // process, even if a restart swaps it.
                Process host = _serviceHost;
                return host != null && !host.HasExited;
            },
            RestartServiceHostAsync,
            AppendLog);
        // The host starts before the watchdog, so both host delegates already see it.
        StartServiceHost();
        _watchdog.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Set before the host is killed, so its exit is reported while the shutting-down delegate
        // returns true.
        _isShuttingDown = true;
        _watchdog.Dispose();
        StopServiceHost();
        base.OnFormClosing(e);
    }

    private bool StartServiceHost()
    {
        // ServiceHostPath is resolved against the application folder, and ApiUrl becomes the
        // host's only command-line argument.
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ServiceHostPath"]);
        ProcessStartInfo startInfo = new ProcessStartInfo(path, ApiUrl);
        startInfo.UseShellExecute = false;
        Process host = new Process();
        host.StartInfo = startInfo;
        host.EnableRaisingEvents = true;
        host.Exited += OnServiceHostExited;
        host.Start();
        _serviceHost = host;
        // True only if the host is still running right after Start.
        return !host.HasExited;
    }

    private void StopServiceHost()
    {
        Process host = _serviceHost;
        if (host == null) return;
        try { host.Kill(); } catch (InvalidOperationException) { } // already exited
        host.WaitForExit();
    }

    private Task<bool> RestartServiceHostAsync(string reason, CancellationToken cancellationToken)
    {
        // Runs on the thread pool because StopServiceHost blocks in WaitForExit.
        return Task.Run(
            () =>
            {
                StopServiceHost();
                return StartServiceHost();
            });
    }

    private void OnServiceHostExited(object sender, EventArgs e)
    {
        // A host that was already replaced by a restart is no longer ours to report.
        if (sender != _serviceHost) return;
        _watchdog.NotifyServiceHostExited(((Process)sender).ExitCode);
    }

    private void AppendLog(string line)
    {
        Console.WriteLine(line);
        // BeginInvoke queues the append on the UI thread without blocking, so callers on other
        // threads can log.
        BeginInvoke(new Action(() => _logBox.AppendText(line + Environment.NewLine)));
    }
}
