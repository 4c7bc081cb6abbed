/*
 * Waits for a given parent process to exit, then runs an installer executable with the argument
 * "/UPDATE=1" and writes the outcome as one line to a result file. Main validates arguments, waits
 * on the parent, starts the installer and waits for it. It writes "restart:" with the exit code or
 * "failed:" with a reason. Its own exit code separates bad arguments (2), a parent still running
 * (3), an installer that did not start (4), a nonzero installer exit (5) and any exception (6).
 */
using System;
using System.Diagnostics;
using System.IO;

internal static class OfficeClawUpdateExecutor
{
    /// <summary>
    /// 90 seconds; if the parent is still running after this, Main reports failure and never starts
    /// the installer.
    /// </summary>
    private const int ParentExitTimeoutMs = 90000;

    [STAThread]
    private static int Main(string[] args)
    {
        string installerPath, resultPath;
        int parentProcessId;
        if (!TryParseArguments(args, out installerPath, out parentProcessId, out resultPath))
            return 2;

        try
        {
            if (!WaitForParentExit(parentProcessId))
            {
                WriteResult(resultPath, "failed:parent-process-did-not-exit");
                return 3;
            }

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = installerPath;
            startInfo.Arguments = "/UPDATE=1";
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = false;
            startInfo.WorkingDirectory = Path.GetDirectoryName(installerPath);
            var installer = Process.Start(startInfo);
            if (installer == null)
            {
                WriteResult(resultPath, "failed:installer-did-not-start");
                return 4;
            }

            installer.WaitForExit();
            // The result is written even for a nonzero exit, e.g. "restart:1", while Main itself
            // returns 5.
            WriteResult(resultPath, "restart:" + installer.ExitCode);
            return installer.ExitCode == 0 ? 0 : 5;
        }
        catch (Exception ex)
        {
            // Sanitize keeps the message on one line and free of colons, so only the first colon
            // splits the status from the reason.
            WriteResult(resultPath, "failed:" + Sanitize(ex.Message));
            return 6;
        }
    }

    private static bool TryParseArguments(string[] args, out string installerPath, out int parentProcessId, out string resultPath)
    {
        installerPath = null;
        resultPath = null;
        parentProcessId = 0;
        if (args == null) return false;

        // Arguments are read as key/value pairs: a trailing unpaired key is ignored, unknown keys
        // are skipped and a repeated key keeps its last value.
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var key = args[i];
            var value = args[i + 1];
            if (string.Equals(key, "--installer", StringComparison.OrdinalIgnoreCase)) installerPath = value;
            // A non-numeric value leaves the id at 0, which the check below rejects.
            if (string.Equals(key, "--parent-pid", StringComparison.OrdinalIgnoreCase)) int.TryParse(value, out parentProcessId);
            if (string.Equals(key, "--result", StringComparison.OrdinalIgnoreCase)) resultPath = value;
        }

        if (string.IsNullOrWhiteSpace(installerPath) || string.IsNullOrWhiteSpace(resultPath) || parentProcessId <= 0)
            return false;

        try
        {
            // A malformed path makes GetFullPath throw, which the catch turns into false.
            installerPath = Path.GetFullPath(installerPath);
            resultPath = Path.GetFullPath(resultPath);
            return File.Exists(installerPath) && installerPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool WaitForParentExit(int parentProcessId)
    {
        try
        {
            using (var parent = Process.GetProcessById(parentProcessId))
                return parent.WaitForExit(ParentExitTimeoutMs);
        }
        catch (ArgumentException)
        {
            return true;
        }
    }

    private static void WriteResult(string resultPath, string result)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(resultPath));
        File.WriteAllText(resultPath, result + Environment.NewLine);
    }

    private static string Sanitize(string value)
    {
        return (value ?? "unknown").Replace("\r", " ").Replace("\n", " ").Replace(":", "-");
    }
}
