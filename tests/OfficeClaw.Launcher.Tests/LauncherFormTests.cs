/*
 * Runs the real launcher window in its own AppDomain, configured from the launcher's config file
 * with the API URL moved to a free port. Once the log shows a healthy state, it ends the host with
 * pkill and expects a logged restart and a host answering /health again. After the window closes,
 * pgrep must find no process with that URL.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public sealed class LauncherFormTests
{
    [Fact]
    public void WindowRunsTheServiceHostAndRestartsItWhenItIsEnded()
    {
        // The launcher's own App.config, pointed at a free port, as the configuration of the domain that runs the window.
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string configPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
        File.WriteAllText(
            configPath,
            File.ReadAllText(Path.Combine(baseDirectory, "OfficeClaw.Launcher.exe.config"))
                .Replace("http://127.0.0.1:18765/", "http://127.0.0.1:" + BackendWatchdogTests.FreePort() + "/"));
        AppDomainSetup setup = new AppDomainSetup();
        setup.ApplicationBase = baseDirectory;
        setup.ConfigurationFile = configPath;
        // A separate domain is needed because ConfigurationManager reads the domain's
        // ConfigurationFile.
        AppDomain launcherDomain = AppDomain.CreateDomain("launcher", null, setup);
        try
        {
            launcherDomain.DoCallBack(RunWindow);
        }
        finally
        {
            // Runs even when an assertion fails, so the domain and the temp file don't outlive the
            // test.
            AppDomain.Unload(launcherDomain);
            File.Delete(configPath);
        }
    }

    private static void RunWindow()
    {
        string apiUrl = ConfigurationManager.AppSettings["ApiUrl"];
        LauncherForm form = new LauncherForm();
        // The message loop runs on its own STA thread so this thread can poll the window.
        Thread ui = new Thread(() => Application.Run(form));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Func<string, bool> logged = text =>
            form.IsHandleCreated && ((string)form.Invoke(new Func<string>(() => form.Controls[0].Text))).Contains(text);
        try
        {
            Assert.True(BackendWatchdogTests.WaitUntil(() => logged("to=Healthy")));
            // pkill -f matches the full command line, which holds the URL as the host's argument;
            // exit 0 means a process was signalled.
            Assert.Equal(0, RunAndWait("pkill", "-f " + apiUrl));
            Assert.True(BackendWatchdogTests.WaitUntil(() => logged("event=restart_succeeded")));
            Assert.True(logged("reason=unexpected"));
            Assert.True(BackendWatchdogTests.WaitUntil(() => AnswersHealth(apiUrl)));
        }
        finally
        {
            form.Invoke(new Action(form.Close));
            ui.Join();
        }
        // pgrep exits 1 when nothing matches, so closing the window must have ended the host.
        Assert.Equal(1, RunAndWait("pgrep", "-f " + apiUrl));
    }

    private static bool AnswersHealth(string apiUrl)
    {
        try
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(apiUrl + "health").Contains("\"service\":\"officeclaw-api\"");
            }
        }
        catch (WebException)
        {
            return false;
        }
    }

    private static int RunAndWait(string fileName, string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
        startInfo.UseShellExecute = false;
        using (Process process = Process.Start(startInfo))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
