/*
 * Exercises Program's setup and command-line helpers one at a time. These cover parsing of
 * --hosts, --yes/--no-setup, --port, --config and --log-folder, the hosts-file redirect, writing
 * and locating the config and certificate files, running external processes, the file logger, and
 * the access-denied checks that lead to a relaunch. Files go under a temp folder made per test
 * instance and deleted recursively in Dispose. Capture swaps Console.Out to check the printed
 * [OK], [ERR], [YES] and [ACTION REQUIRED] text.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OpenRouterProxy.Logging;
using OpenRouterProxy.Models;
using Xunit;

namespace OpenRouterProxy.Tests;

public class SetupTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("openrouter-proxy-tests-").FullName;

    public void Dispose()
    {
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public void HostsCommandEnablesDisablesAndRestoresTheRedirect()
    {
        Assert.True(Program.TryGetHostsAction(["--hosts", "enable"], out var action));
        Assert.Equal(HostsAction.Enable, action);

        var hostsPath = Path.Combine(_temp, "hosts");
        // Reads the current hosts text, lets Enable or Disable compute the update, and has
        // ApplyHostsUpdate write it and print the changed or unchanged message.
        string Apply(Func<string, HostsRedirectionUpdate> change, string changedMessage, string unchangedMessage)
        {
            return Capture(() => Program.ApplyHostsUpdate(hostsPath, change(File.ReadAllText(hostsPath)), changedMessage, unchangedMessage));
        }

        string Enable() => Apply(HostsFileRedirection.Enable, "[OK] enabled", "[OK] already enabled");

        // The start text has no final newline. The expected result shows CRLF added after the last
        // original line and after the marked redirect line.
        File.WriteAllText(hostsPath, "127.0.0.1 localhost\r\n::1 localhost");
        Assert.Contains("[OK] enabled", Enable());
        var enabled = "127.0.0.1 localhost\r\n::1 localhost\r\n127.0.0.1 openrouter.ai # OpenRouterProxy Redirect\r\n";
        Assert.Equal(enabled, File.ReadAllText(hostsPath));

        // A second enable finds the marked line, prints the unchanged message and leaves the file
        // byte for byte the same.
        Assert.Contains("[OK] already enabled", Enable());
        Assert.Equal(enabled, File.ReadAllText(hostsPath));

        // A mapping the user wrote is disabled and restored too.
        File.AppendAllText(hostsPath, "  127.0.0.1\topenrouter.ai api.local\r\n");
        var withUserLine = File.ReadAllText(hostsPath);
        // Disable puts the "# OpenRouterProxy disabled: " prefix on both lines and keeps the user
        // line's leading spaces before the prefix.
        Assert.Contains("[OK] disabled", Apply(HostsFileRedirection.Disable, "[OK] disabled", "[OK] already disabled"));
        Assert.Equal(
            "127.0.0.1 localhost\r\n::1 localhost\r\n# OpenRouterProxy disabled: 127.0.0.1 openrouter.ai # OpenRouterProxy Redirect\r\n"
                + "  # OpenRouterProxy disabled: 127.0.0.1\topenrouter.ai api.local\r\n",
            File.ReadAllText(hostsPath));

        // Enable strips those prefixes and restores the exact pre-disable text, without adding
        // another redirect line.
        Assert.Contains("[OK] enabled", Enable());
        Assert.Equal(withUserLine, File.ReadAllText(hostsPath));
    }

    /// <summary>
    /// An --hosts at the end or followed by another option counts as a missing action, and a second
    /// --hosts, even in "=" form, is rejected. Each case prints the error and returns false.
    /// </summary>
    [Theory]
    [InlineData("[ERR] --hosts requires an action", "--hosts")]
    [InlineData("[ERR] --hosts requires an action", "--hosts", "--yes")]
    [InlineData("[ERR] Invalid --hosts action: 'reboot'", "--hosts", "reboot")]
    [InlineData("[ERR] --hosts can only be specified once.", "--hosts", "status", "--hosts=status")]
    public void HostsOptionErrorsAreReported(string error, params string[] args)
    {
        var output = Capture(() => Assert.False(Program.TryGetHostsAction(args, out _)));
        Assert.Contains(error, output);
    }

    [Fact]
    public void FirstRunWritesAnExampleConfigThatLoadsBack()
    {
        var work = Path.Combine(_temp, "work");
        Directory.CreateDirectory(work);
        // The default is proxy-config.json in the given folder, and a relative --config is
        // resolved against that folder.
        Assert.Equal(Path.Combine(work, "proxy-config.json"), Program.GetConfigPath([], work));
        Assert.Equal(Path.Combine(work, "conf", "my.json"), Program.GetConfigPath(["--config", "conf/my.json"], work));

        var configPath = Path.Combine(_temp, "new", "proxy-config.json");
        // WriteExampleConfig creates the missing "new" folder. From a child folder with no config
        // of its own, GetConfigPath finds the parent's file.
        Program.WriteExampleConfig(configPath);
        var child = Directory.CreateDirectory(Path.Combine(_temp, "new", "child")).FullName;
        Assert.Equal(configPath, Program.GetConfigPath([], child));

        // Uses the same case-insensitive options as the proxy. Record equality compares all four
        // properties of the single rule.
        var config = JsonSerializer.Deserialize<ProxyConfig>(File.ReadAllText(configPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        var expected = new ModelRule { ModelName = "*", TargetModel = "GLM-5", ApiKey = "YOUR_API_KEY", ApiBase = "https://api.z.ai/api/coding/paas/v4" };
        Assert.Equal(expected, Assert.Single(config!.Models));
    }

    [Fact]
    public void SetupPromptsFollowTheConfirmationMode()
    {
        Assert.True(Program.TryGetConfirmationMode(["--yes"], out var mode));
        Assert.Equal(ConfirmationMode.Yes, mode);
        Assert.True(Program.TryGetConfirmationMode(["--no-setup"], out mode));
        Assert.Equal(ConfirmationMode.NoSetup, mode);
        Assert.True(Program.TryGetConfirmationMode([], out mode));
        Assert.Equal(ConfirmationMode.Prompt, mode);
        // Giving both flags prints an error and fails parsing.
        Assert.Contains("[ERR] --yes and --no-setup", Capture(() => Assert.False(Program.TryGetConfirmationMode(["--yes", "--no-setup"], out _))));

        // Yes mode prints [YES] with the question and returns true without reading input.
        Assert.Contains("[YES] Create it?", Capture(() => Assert.True(Program.ConfirmOrPrintStep("Create it?", ConfirmationMode.Yes, "Do it by hand"))));
        // Under the test runner no prompt is possible, so Prompt ends like NoSetup: it returns
        // false and prints the manual step with its surrounding whitespace trimmed.
        Assert.False(Program.CanPromptInteractively());
        foreach (var declined in new[] { ConfirmationMode.NoSetup, ConfirmationMode.Prompt })
        {
            var output = Capture(() => Assert.False(Program.ConfirmOrPrintStep("Create it?", declined, "  Do it by hand\r\n")));
            Assert.Equal($"[ACTION REQUIRED]{Environment.NewLine}Do it by hand{Environment.NewLine}", output);
        }
    }

    [Fact]
    public void CertificateIsLoadedFromPemAndFoundInParentFolders()
    {
        var child = Directory.CreateDirectory(Path.Combine(_temp, "child")).FullName;
        // While no folder in the chain has the file, the result is the path in the starting
        // folder.
        Assert.Equal(Path.Combine(child, "openrouter.ai.pem"), Program.FindCertificatePath("openrouter.ai.pem", child));

        // A self-signed certificate valid from yesterday to tomorrow; it and its PKCS#8 key are
        // written as separate PEM files in the parent folder.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=openrouter.ai", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllText(Path.Combine(_temp, "openrouter.ai.pem"), certificate.ExportCertificatePem());
        File.WriteAllText(Path.Combine(_temp, "openrouter.ai-key.pem"), key.ExportPkcs8PrivateKeyPem());

        var certPath = Program.FindCertificatePath("openrouter.ai.pem", child);
        Assert.Equal(Path.Combine(_temp, "openrouter.ai.pem"), certPath);
        // LoadCertificate joins the two files: the result has the private key and the original
        // thumbprint.
        using var loaded = Program.LoadCertificate(certPath, Program.FindCertificatePath("openrouter.ai-key.pem", child));
        Assert.True(loaded.HasPrivateKey);
        Assert.Equal(certificate.Thumbprint, loaded.Thumbprint);
    }

    [Fact]
    public void ProcessesRunWithTheirOutputAndAMissingCommandIsNamed()
    {
        // Success returns true with stdout in output.
        Assert.True(Program.TryRunProcess("echo", "hello", _temp, out var output, out var notFound));
        Assert.Equal(("hello\n", false), (output, notFound));

        // Exit code 3 gives false; stderr is captured into output, and notFound stays false
        // because the command exists.
        Assert.False(Program.TryRunProcess("sh", "-c \"echo failed >&2; exit 3\"", _temp, out output, out notFound));
        Assert.Equal(("failed\n", false), (output, notFound));

        // A command that cannot be started gives false with notFound set, so the caller can name
        // it.
        Assert.False(Program.TryRunProcess("openrouter-proxy-no-such-command", "-install", _temp, out _, out notFound));
        Assert.True(notFound);
    }

    [Fact]
    public void OptionsAreReadFromTheArguments()
    {
        // The default is 443, and both "--port N" and "--port=N" are read. A non-numeric value or
        // one above 65535 throws InvalidOperationException.
        Assert.Equal(443, Program.GetListenPort([]));
        Assert.Equal(8443, Program.GetListenPort(["--port", "8443"]));
        Assert.Equal(8443, Program.GetListenPort(["--verbose", "--port=8443"]));
        Assert.Throws<InvalidOperationException>(() => Program.GetListenPort(["--port", "https"]));
        Assert.Throws<InvalidOperationException>(() => Program.GetListenPort(["--port", "70000"]));

        // The first occurrence wins, option names match regardless of case, and an option with no
        // value after it yields null.
        Assert.Equal("first", Program.GetOptionValue(["--config", "first", "--config=second"], "--config"));
        Assert.Equal("first", Program.GetOptionValue(["--CONFIG=first", "--config", "second"], "--config"));
        Assert.Null(Program.GetOptionValue(["--yes", "--config"], "--config"));
    }

    [Fact]
    public void LogFolderGetsATimestampedFileReadableWhileOpen()
    {
        // Without --log-folder there is no file log. A relative folder is resolved against the
        // base folder, and the file name carries an eight-digit and a six-digit stamp.
        Assert.Null(Program.GetFileLoggerPath(["--verbose"], _temp));
        var logPath = Program.GetFileLoggerPath(["--log-folder", "logs"], _temp)!;
        Assert.Equal(Path.Combine(_temp, "logs"), Path.GetDirectoryName(logPath));
        Assert.Matches(@"^openrouter-proxy-\d{8}-\d{6}\.log$", Path.GetFileName(logPath));

        using var provider = new FileLoggerProvider(logPath);
        using var factory = LoggerFactory.Create(builder => builder.AddProvider(provider));
        var logger = factory.CreateLogger("OpenRouterProxy.Test");
        logger.LogInformation("Loaded {Count} model rules.", 2);
        logger.LogError(new InvalidOperationException("port in use"), "Proxy failed.");

        // Each entry is one line. The exception was never thrown, so its ToString has no stack
        // trace and stays on the line after a space.
        var lines = ProxyTests.ReadShared(logPath).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("[Information] OpenRouterProxy.Test: Loaded 2 model rules.", lines[0]);
        Assert.EndsWith("[Error] OpenRouterProxy.Test: Proxy failed. System.InvalidOperationException: port in use", lines[1]);
    }

    [Fact]
    public void AccessDeniedIsRecognisedAndNoSetupRelaunchesNothing()
    {
        // Access denied must be found directly, through SocketError.AccessDenied, through this
        // IOException HResult, as an inner exception, and inside an AggregateException even after
        // an unrelated first inner exception.
        Exception[] denied =
        [
            new UnauthorizedAccessException(),
            new SocketException((int)SocketError.AccessDenied),
            new IOException("denied", unchecked((int)0x80070005)),
            new InvalidOperationException("bind failed", new UnauthorizedAccessException()),
            new AggregateException(new IOException("other"), new IOException("bind failed", new SocketException((int)SocketError.AccessDenied)))
        ];
        Assert.All(denied, exception => Assert.True(Program.IsAccessDenied(exception)));
        // A socket error of another kind, nested the same way, is not access denied.
        Assert.False(Program.IsAccessDenied(new IOException("disk full", new SocketException((int)SocketError.AddressAlreadyInUse))));

        // In NoSetup mode, RelaunchAsAdmin prints only the reason and the manual step and starts
        // no process.
        var output = Capture(() => Program.RelaunchAsAdmin("Needs admin.", ["--yes"], ConfirmationMode.NoSetup, "Run with sudo."));
        Assert.Equal($"Needs admin.{Environment.NewLine}[ACTION REQUIRED]{Environment.NewLine}Run with sudo.{Environment.NewLine}", output);
    }

    /// <summary>
    /// Console.Out is restored in finally, so a failing assertion inside the action does not leave
    /// later tests writing into a disposed writer.
    /// </summary>
    private static string Capture(Action action)
    {
        var original = Console.Out;
        using var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(original);
        }

        return writer.ToString();
    }
}
