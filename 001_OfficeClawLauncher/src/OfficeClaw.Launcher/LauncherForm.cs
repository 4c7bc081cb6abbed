using System.Net;
using System.Net.Security;
using System.Threading;
using System.Windows.Forms;

/// <summary>The launcher's main window.</summary>
internal sealed class LauncherForm : Form
{
    private static int _localCertValidationBypassInstalled; // 0/1 — kept as int for Interlocked

    /// <summary>
    /// Lets HTTPS requests to a loopback host (the launcher's own local
    /// service) accept its certificate; any other host keeps the normal answer.
    /// Installs the callback once per process.
    /// </summary>
    internal static void EnsureLocalCertValidationBypassInstalled()
    {
        if (Interlocked.Exchange(ref _localCertValidationBypassInstalled, 1) != 0) return;
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
        {
            if (errors == SslPolicyErrors.None) return true;
            HttpWebRequest request = sender as HttpWebRequest;
            return request != null && request.RequestUri.IsLoopback;
        };
    }
}
