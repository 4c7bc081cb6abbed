/*
 * Tests the OfficeClawUpdateExecutor program by running its DLL through dotnet with --installer,
 * --parent-pid and --result, using shell scripts named like installers in a per-test temp folder.
 * The tests pin its exit codes: 0 after running the installer, 2 for bad arguments with no result
 * file, 5 when the installer exits non-zero and 6 when it cannot be started. The result file holds
 * restart:<code> or failed:.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Xunit;

// The test installers are shell scripts.
[SupportedOSPlatform("linux")]
public sealed class OfficeClawUpdateExecutorTests : IDisposable
{
    private const string GoneParentPid = "2147483647"; // above any process id

    /// <summary>
    /// Each test instance gets its own folder, removed with all its contents in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("officeclaw-update-").FullName;

    private string ResultPath
    {
        get { return Path.Combine(_folder, "result.txt"); }
    }

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void RunsTheInstallerInItsFolderOnceTheParentHasEnded()
    {
        // A short-lived parent process that the executor must wait for before running the
        // installer.
        using (var parent = Process.Start("sleep", "3"))
        {
            var installer = WriteInstaller(
                "OfficeClawSetup.exe",
                "kill -0 " + parent.Id + " 2>/dev/null && echo alive > parent || echo ended > parent\n" +
                "echo \"$(pwd) $*\" > ran");
            Assert.Equal(0, RunExecutor("--installer", installer, "--parent-pid", parent.Id.ToString(), "--result", ResultPath));
        }
        Assert.Equal("ended", ReadLine("parent"));
        // The installer runs in its own folder with /UPDATE=1 as its only argument.
        Assert.Equal(_folder + " /UPDATE=1", ReadLine("ran"));
        Assert.Equal("restart:0", ReadLine("result.txt"));
    }

    [Fact]
    public void BadArgumentsEndWithTwoAndNoResult()
    {
        var installer = WriteInstaller("OfficeClawSetup.exe", "exit 0");
        // The same script without the .exe name, which is the only difference in the first case.
        var notExe = WriteInstaller("OfficeClawSetup.sh", "exit 0");
        // The cases are a wrong extension, a missing file, parent id 0 and no --result.
        string[][] cases =
        {
            new[] { "--installer", notExe, "--parent-pid", GoneParentPid, "--result", ResultPath },
            new[] { "--installer", Path.Combine(_folder, "missing.exe"), "--parent-pid", GoneParentPid, "--result", ResultPath },
            new[] { "--installer", installer, "--parent-pid", "0", "--result", ResultPath },
            new[] { "--installer", installer, "--parent-pid", GoneParentPid },
        };
        foreach (var args in cases)
        {
            Assert.Equal(2, RunExecutor(args));
            Assert.False(File.Exists(ResultPath));
        }
    }

    [Fact]
    public void InstallerFailuresAreReported()
    {
        var failing = WriteInstaller("OfficeClawSetup.exe", "exit 7");
        Assert.Equal(5, RunExecutor("--installer", failing, "--parent-pid", GoneParentPid, "--result", ResultPath));
        Assert.Equal("restart:7", ReadLine("result.txt"));

        var notRunnable = WriteInstaller("Locked.exe", "exit 0");
        // Without the execute bit, the script cannot be started.
        File.SetUnixFileMode(notRunnable, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        Assert.Equal(6, RunExecutor("--installer", notRunnable, "--parent-pid", GoneParentPid, "--result", ResultPath));
        Assert.StartsWith("failed:", ReadLine("result.txt"));
    }

    private string WriteInstaller(string name, string script)
    {
        var path = Path.Combine(_folder, name);
        // The shebang lets the OS run the script with /bin/sh despite its .exe name.
        File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private string ReadLine(string name)
    {
        return File.ReadAllText(Path.Combine(_folder, name)).Trim();
    }

    private static int RunExecutor(params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet");
        // The executor DLL is expected beside the test assembly; ArgumentList passes each value
        // without quoting.
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "OfficeClawUpdateExecutor.dll"));
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        using (var executor = Process.Start(startInfo))
        {
            executor.WaitForExit();
            return executor.ExitCode;
        }
    }
}
