/*
 * Starts the shell helper as a child process to check that bad arguments are refused, and calls
 * the launcher's static functions to check how exit codes become result kinds, how dump output
 * becomes menu items and how a static verb command is split into an executable path. The argument
 * cases exit before any COM call, so no real shell menu is involved.
 */
using System.Diagnostics;
using DalmeTia.App.Services.Shell;

namespace DalmeTia.App.Tests;

/// <summary>The helper exe's argument checks (they run before any COM call) and how the launcher reads its exits.</summary>
public sealed class ShellHelperTests
{
    /// <summary>
    /// Runs the helper dll under a dotnet host with the given arguments and returns its exit code
    /// and everything it wrote to standard error.
    /// </summary>
    private static (int ExitCode, string Error) RunHelper(params string[] arguments)
    {
        // The App's build puts the helper beside it, and so beside these tests.
        var helper = Path.Combine(AppContext.BaseDirectory, "DalmeTia.ShellHelper.dll");
        // DOTNET_HOST_PATH, when set, names the host running the tests, so the helper runs on the
        // same runtime; "dotnet" on the PATH is the fallback.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        // ArgumentList passes each entry as one argument, so a temp path with spaces arrives
        // intact.
        start.ArgumentList.Add(helper);
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        // Standard error is read to the end before WaitForExit, so the child can finish writing
        // it.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    [Fact]
    public void The_helper_refuses_a_missing_folder_and_an_unknown_option_with_exit_code_12()
    {
        // --dump without --folder is refused with exit code 12 and the message text shown.
        var missingFolder = RunHelper("--dump");
        Assert.Equal(12, missingFolder.ExitCode);
        Assert.Contains("--dump 需要 --folder", missingFolder.Error);

        // An unrecognised option is refused even after a valid --folder.
        var unknown = RunHelper("--folder", Path.GetTempPath(), "--bogus");
        Assert.Equal(12, unknown.ExitCode);
        Assert.Contains("未知参数: --bogus", unknown.Error);
    }

    /// <summary>
    /// Codes 0, 10, 11 and 12 have their own kinds; any other code, 99 or a negative one alike,
    /// means Crashed, and a run flagged as timed out (here with code -1) means Timeout.
    /// </summary>
    [Theory]
    [InlineData(0, false, ShellHelperLauncher.ResultKind.Ok)]
    [InlineData(10, false, ShellHelperLauncher.ResultKind.NoMatch)]
    [InlineData(11, false, ShellHelperLauncher.ResultKind.InvokeFailed)]
    [InlineData(12, false, ShellHelperLauncher.ResultKind.BadArguments)]
    [InlineData(99, false, ShellHelperLauncher.ResultKind.Crashed)]
    [InlineData(unchecked((int)0xC0000005), false, ShellHelperLauncher.ResultKind.Crashed)]
    [InlineData(-1, true, ShellHelperLauncher.ResultKind.Timeout)]
    public void Exit_codes_map_to_result_kinds(int exitCode, bool timedOut, ShellHelperLauncher.ResultKind expected)
    {
        var result = ShellHelperLauncher.ToResult(new ShellHelperLauncher.Run(exitCode, timedOut, "INVOKE hr=0x80004005", "boom"));
        Assert.Equal(expected, result.Kind);
        // A null run maps to HelperMissing.
        Assert.Equal(ShellHelperLauncher.ResultKind.HelperMissing, ShellHelperLauncher.ToResult(null).Kind);
    }

    [Fact]
    public void Dump_lines_become_top_level_items_with_their_raw_text()
    {
        // Only ITEM lines with sub=0 and non-empty text become items, so the sub=1 entry and the
        // empty one are dropped, the COUNT line is not an item and the rel= line needs no id.
        var items = ShellHelperLauncher.ParseItems(
            "COUNT=4\r\nITEM id=3 sub=0 text=用记事本打开(&N)\r\nITEM id=4 sub=1 text=发送到\r\nITEM id=5 sub=0 text=\r\nITEM rel=2 sub=0 text=Save && &Exit\r\n",
            Guid.Empty);

        Assert.Equal(["用记事本打开(&N)", "Save && &Exit"], items.Select(i => i.Text));
        // DisplayText drops the "(&N)" accelerator, turns "&&" into a literal "&" and removes a
        // lone "&" marker: "Save && &Exit" becomes "Save & Exit".
        Assert.Equal(["用记事本打开", "Save & Exit"], items.Select(i => i.DisplayText));
    }

    [Fact]
    public void A_static_verb_command_is_split_at_the_longest_existing_executable_path()
    {
        // Both the folder name and "my tool" contain spaces, so splitting at the first space would
        // give a wrong path.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dalmetia verbs " + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var tool = Path.Combine(folder, "my tool");
            File.WriteAllText(tool, "");

            // Bare, followed by arguments or quoted, the command must yield the same existing
            // file; unquoted, the split falls after the longest prefix that exists on disk.
            Assert.Equal(tool, ShellStaticVerbLauncher.TryGetExecutable(tool));
            Assert.Equal(tool, ShellStaticVerbLauncher.TryGetExecutable(tool + " %V"));
            Assert.Equal(tool, ShellStaticVerbLauncher.TryGetExecutable("\"" + tool + "\" \"%V\""));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
