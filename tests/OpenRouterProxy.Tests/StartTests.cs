/*
 * Starts the built program as a separate dotnet process with --help and --version, then checks the
 * printed text and a zero exit code. The assembly attribute turns off parallel test runs for the
 * whole test assembly.
 */
using System.Diagnostics;
using Xunit;

// Several tests replace Console.Out or start servers, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenRouterProxy.Tests;

public class StartTests
{
    [Fact]
    public void HelpAndVersionRunOnEveryPlatform()
    {
        var help = RunProgram("--help");
        Assert.Contains("openrouter-proxy --hosts enable|disable|status", help);
        Assert.Contains("--log-folder <path>", help);

        var version = RunProgram("--version");
        // ToString(3) gives major.minor.build.
        Assert.Equal(typeof(Program).Assembly.GetName().Version!.ToString(3), version.Trim());
    }

    private static string RunProgram(string argument)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(typeof(Program).Assembly.Location);
        startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo)!;
        // Reading all output before WaitForExit avoids a hang if the pipe buffer fills.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
