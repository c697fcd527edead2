/*
 * Runs a local HTTPS reverse proxy that answers for openrouter.ai, after a command-line driven
 * pre-flight that checks and, with consent, repairs the hosts file mapping, the mkcert Root CA
 * trust and the openrouter.ai certificate pair. Main parses flags through the small Get, Try and
 * Has helpers, answers --help, --version and --hosts as early exits, then finds the config and
 * certificates by walking up from the working directory and the application base directory. Each
 * setup step in Main goes through ConfirmOrPrintStep, so the --yes, --no-setup and prompt modes
 * decide whether a step runs or is only printed. Failures that point to missing privileges lead to
 * RelaunchAsAdmin, which, when allowed, restarts the same program elevated with the same arguments
 * and exits this process. Finally the JSON config is registered for dependency injection and YARP
 * forwards every path to one cluster whose address comes from the first model with an absolute
 * api_base.
 */
using System.ComponentModel;
using System.Text.Json;
using OpenRouterProxy;
using OpenRouterProxy.Models;
using OpenRouterProxy.Transforms;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Spectre.Console;
using System.Net.Sockets;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Yarp.ReverseProxy.Configuration;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

/// <summary>
/// Holds the startup flow and its helpers as static members; the helpers receive args and
/// directories as parameters instead of reading shared state.
/// </summary>
public class Program
{
    /// <summary>
    /// On Windows this checks membership of the built-in Administrators role; on macOS it reports
    /// elevation only when UnixNative.GetEffectiveUserId returns 0, and on any other OS it returns
    /// false.
    /// </summary>
    internal static bool IsElevated()
    {
        if (OperatingSystem.IsWindows())
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        return OperatingSystem.IsMacOS() && UnixNative.GetEffectiveUserId() == 0;
    }

    /// <summary>
    /// Returns null unless --log-folder has a non-blank value; a relative folder is resolved
    /// against workingDirectory. The file name embeds the local start time in yyyyMMdd-HHmmss form,
    /// and the folder itself is not created here.
    /// </summary>
    internal static string? GetFileLoggerPath(string[] args, string workingDirectory)
    {
        var folder = GetOptionValue(args, "--log-folder");
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        var resolvedFolder = Path.GetFullPath(folder, workingDirectory);
        var fileName = $"openrouter-proxy-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.log";
        return Path.Combine(resolvedFolder, fileName);
    }

    internal static string GetVersionString()
    {
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
    }

    /// <summary>
    /// The --config value is used as the path of the config file itself, resolved against
    /// workingDirectory. Without it, proxy-config.json is searched upward from the working
    /// directory and then from the application base directory; if none exists, the
    /// working-directory path is returned so Main can report it and offer to create an example
    /// there.
    /// </summary>
    internal static string GetConfigPath(string[] args, string workingDirectory)
    {
        var configFolder = GetOptionValue(args, "--config");
        if (!string.IsNullOrWhiteSpace(configFolder))
        {
            return Path.GetFullPath(configFolder, workingDirectory);
        }

        return FindArtifactPath("proxy-config.json", workingDirectory, AppContext.BaseDirectory)
            ?? Path.Combine(workingDirectory, "proxy-config.json");
    }

    /// <summary>
    /// Uses the same upward search as the config lookup; when nothing is found, the
    /// working-directory fallback makes Main's File.Exists checks fail and triggers certificate
    /// generation.
    /// </summary>
    internal static string FindCertificatePath(string fileName, string workingDirectory)
    {
        return FindArtifactPath(fileName, workingDirectory, AppContext.BaseDirectory)
            ?? Path.Combine(workingDirectory, fileName);
    }

    /// <summary>
    /// Accepts both the separated form (--port 8080) and the inline form (--port=8080), matching
    /// the option name case-insensitively; the first occurrence in args wins. The separated form
    /// returns the following argument as is, and an option given last with no value is skipped, so
    /// a lone trailing --port yields null.
    /// </summary>
    internal static string? GetOptionValue(string[] args, string optionName)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(optionName, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }

            var inlinePrefix = $"{optionName}=";
            if (args[i].StartsWith(inlinePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return args[i][inlinePrefix.Length..];
            }
        }

        return null;
    }

    /// <summary>
    /// Defaults to 443 when --port is absent or blank; otherwise the value must parse as an int
    /// from 1 to 65535, so --port=0 or --port=https throws and stops startup before the web host
    /// builder is created.
    /// </summary>
    internal static int GetListenPort(string[] args)
    {
        var configuredPort = GetOptionValue(args, "--port");
        if (string.IsNullOrWhiteSpace(configuredPort))
        {
            return 443;
        }

        if (!int.TryParse(configuredPort, out var port) || port is < 1 or > 65535)
        {
            throw new InvalidOperationException($"Invalid --port value: '{configuredPort}'");
        }

        return port;
    }

    /// <summary>
    /// Treats --yes and --no-setup as mutually exclusive; when both appear an error is printed and
    /// false makes Main exit, with mode set to Prompt but not used.
    /// </summary>
    internal static bool TryGetConfirmationMode(string[] args, out ConfirmationMode mode)
    {
        var yes = HasFlag(args, "--yes");
        var noSetup = HasFlag(args, "--no-setup");

        if (yes && noSetup)
        {
            Console.WriteLine("[ERR] --yes and --no-setup cannot be used together.");
            mode = ConfirmationMode.Prompt;
            return false;
        }

        mode = yes ? ConfirmationMode.Yes : noSetup ? ConfirmationMode.NoSetup : ConfirmationMode.Prompt;
        return true;
    }

    /// <summary>
    /// Returns true with a null action when --hosts is absent. Each --hosts must carry enable,
    /// disable or status, either as the next argument or after '='; a missing value, a second
    /// occurrence or an unknown name prints an error and returns false. Parsing ignores case, so
    /// --hosts=Status yields Status.
    /// </summary>
    internal static bool TryGetHostsAction(string[] args, out HostsAction? action)
    {
        action = null;

        for (var i = 0; i < args.Length; i++)
        {
            string? actionText = null;

            if (args[i].Equals("--hosts", StringComparison.OrdinalIgnoreCase))
            {
                // A next argument that begins with -- is taken as another option rather than the
                // action, so --hosts --yes is rejected.
                if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("[ERR] --hosts requires an action: enable, disable, or status.");
                    return false;
                }

                actionText = args[i + 1];
            }
            else if (args[i].StartsWith("--hosts=", StringComparison.OrdinalIgnoreCase))
            {
                actionText = args[i]["--hosts=".Length..];
            }

            if (actionText is null)
            {
                continue;
            }

            // A value set by an earlier iteration means --hosts was already given, so a repeat is
            // rejected even when both name the same action.
            if (action.HasValue)
            {
                Console.WriteLine("[ERR] --hosts can only be specified once.");
                return false;
            }

            if (!Enum.TryParse<HostsAction>(actionText, ignoreCase: true, out var parsedAction))
            {
                Console.WriteLine($"[ERR] Invalid --hosts action: '{actionText}'. Expected enable, disable, or status.");
                return false;
            }

            action = parsedAction;
        }

        return true;
    }

    internal static bool HasFlag(string[] args, string flag)
    {
        return args.Any(arg => arg.Equals(flag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks from each start directory up to the file system root and returns the first path where
    /// fileName exists. Blank start directories are skipped.
    /// </summary>
    internal static string? FindArtifactPath(string fileName, params string[] startDirectories)
    {
        var checkedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var startDirectory in startDirectories)
        {
            if (string.IsNullOrWhiteSpace(startDirectory))
            {
                continue;
            }

            var directory = new DirectoryInfo(Path.GetFullPath(startDirectory));
            // The shared set ends a later walk at the first directory an earlier walk already
            // checked, since its ancestors were checked too; starting from /a/b and then /a/c
            // checks /a/b, /a, /, /a/c and stops at /a.
            while (directory != null && checkedDirectories.Add(directory.FullName))
            {
                var candidatePath = Path.Combine(directory.FullName, fileName);
                if (File.Exists(candidatePath))
                {
                    return candidatePath;
                }

                directory = directory.Parent;
            }
        }

        return null;
    }

    internal static string GetProxyTarget(ProxyConfig proxyConfig)
    {
        var firstApiBase = proxyConfig.Models
            .Select(model => model.ApiBase)
            .FirstOrDefault(apiBase => Uri.TryCreate(apiBase, UriKind.Absolute, out _));

        return firstApiBase ?? "http://127.0.0.1:1";
    }

    /// <summary>
    /// Reads the certificate and private key from PEM files, exports them together as PKCS#12 bytes
    /// and reloads those bytes into a new certificate with the default key set. The PEM instance is
    /// disposed on return, while the reloaded certificate is the one handed to Kestrel.
    /// </summary>
    internal static X509Certificate2 LoadCertificate(string certPath, string keyPath)
    {
        using var pemCertificate = X509Certificate2.CreateFromPemFile(certPath, keyPath);
        var pfxBytes = pemCertificate.Export(X509ContentType.Pfx);

        return X509CertificateLoader.LoadPkcs12(
            pfxBytes,
            password: null,
            keyStorageFlags: X509KeyStorageFlags.DefaultKeySet);
    }

    /// <summary>
    /// Creates the parent directory first so a --config path into a new folder can be written; an
    /// existing file at path is overwritten.
    /// </summary>
    internal static void WriteExampleConfig(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, BuildExampleConfig());
    }

    /// <summary>
    /// Decides whether a setup step runs: Yes echoes the prompt and proceeds, NoSetup only prints
    /// the manual step, and Prompt asks with Yes as the default answer. When the console cannot
    /// prompt, the manual step is printed instead, so unattended runs do not wait for input.
    /// Callers treat false as declined.
    /// </summary>
    internal static bool ConfirmOrPrintStep(string prompt, ConfirmationMode confirmationMode, string requiredStep)
    {
        if (confirmationMode == ConfirmationMode.Yes)
        {
            Console.WriteLine($"[YES] {prompt}");
            return true;
        }

        if (confirmationMode == ConfirmationMode.NoSetup)
        {
            PrintRequiredStep(requiredStep);
            return false;
        }

        if (!CanPromptInteractively())
        {
            PrintRequiredStep(requiredStep);
            return false;
        }

        if (AnsiConsole.Confirm(prompt, defaultValue: true))
        {
            return true;
        }

        PrintRequiredStep(requiredStep);
        return false;
    }

    internal static void PrintRequiredStep(string requiredStep)
    {
        Console.WriteLine("[ACTION REQUIRED]");
        Console.WriteLine(requiredStep.Trim());
    }

    /// <summary>
    /// Windows resolves the hosts file under the system folder; every other OS uses /etc/hosts.
    /// </summary>
    internal static string GetHostsFilePath()
    {
        return OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers/etc/hosts")
            : "/etc/hosts";
    }

    /// <summary>
    /// Handles --hosts without the pre-flight or proxy: a missing hosts file is read as empty text,
    /// Status only reads and reports, and Enable or Disable rewrite the file through
    /// ApplyHostsUpdate. The filtered catch is tried first, so an access-denied Enable or Disable
    /// while unelevated relaunches with ConfirmationMode.Yes, meaning no prompt, and the elevated
    /// copy reruns the same --hosts command. Any other failure, including an access-denied Status
    /// read, only prints an error.
    /// </summary>
    internal static void ManageHostsRedirection(HostsAction action, string[] args)
    {
        var hostsPath = GetHostsFilePath();

        try
        {
            var content = File.Exists(hostsPath) ? File.ReadAllText(hostsPath) : string.Empty;

            switch (action)
            {
                case HostsAction.Status:
                    if (HostsFileRedirection.IsEnabled(content))
                    {
                        Console.WriteLine("[OK] Hosts file redirects openrouter.ai to 127.0.0.1.");
                    }
                    else
                    {
                        Console.WriteLine("[INFO] Hosts file does not actively redirect openrouter.ai to 127.0.0.1.");
                    }

                    Console.WriteLine($"Hosts file: {hostsPath}");
                    break;

                case HostsAction.Enable:
                    ApplyHostsUpdate(
                        hostsPath,
                        HostsFileRedirection.Enable(content),
                        "[OK] Hosts redirection enabled.",
                        "[OK] Hosts redirection is already enabled.");
                    break;

                case HostsAction.Disable:
                    ApplyHostsUpdate(
                        hostsPath,
                        HostsFileRedirection.Disable(content),
                        "[OK] Hosts redirection disabled.",
                        "[OK] Hosts redirection is already disabled.");
                    break;

                default:
                    throw new InvalidOperationException($"Unsupported hosts action: {action}");
            }
        }
        catch (Exception ex) when ((action is HostsAction.Enable or HostsAction.Disable) && IsAccessDenied(ex) && !IsElevated())
        {
            RelaunchAsAdmin(
                "Updating the hosts file requires Administrator privileges.",
                args,
                ConfirmationMode.Yes,
                GetElevatedActionInstructions($"manually update {hostsPath}"));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERR] Could not manage hosts redirection: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes only when HostsFileRedirection reported a change, so repeating enable or disable
    /// leaves the file untouched and prints the unchanged message.
    /// </summary>
    internal static void ApplyHostsUpdate(string hostsPath, HostsRedirectionUpdate update, string changedMessage, string unchangedMessage)
    {
        if (!update.Changed)
        {
            Console.WriteLine(unchangedMessage);
            Console.WriteLine($"Hosts file: {hostsPath}");
            return;
        }

        File.WriteAllText(hostsPath, update.Content);
        Console.WriteLine(changedMessage);
        Console.WriteLine($"Hosts file: {hostsPath}");
    }

    /// <summary>
    /// Builds the manual fallback text: an Administrator terminal on Windows, sudo elsewhere,
    /// followed by the caller's alternative action.
    /// </summary>
    internal static string GetElevatedActionInstructions(string action)
    {
        return OperatingSystem.IsWindows()
            ? $"Run the same command from an Administrator terminal, or {action}."
            : $"Run the same command with sudo, or {action}.";
    }

    /// <summary>
    /// Runs a command without a shell, capturing both output streams, and returns true only for
    /// exit code 0. output joins whichever of stdout and stderr are non-blank with a newline, or
    /// holds the exception message when starting fails. A Win32Exception with native error 2 is
    /// reported through commandNotFound, which callers use to tell a missing mkcert apart from a
    /// failing one.
    /// </summary>
    internal static bool TryRunProcess(string fileName, string arguments, string workingDirectory, out string output, out bool commandNotFound)
    {
        commandNotFound = false;

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                output = $"Failed to start '{fileName}'.";
                return false;
            }

            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();

            output = string.Join(Environment.NewLine, new[] { stdout, stderr }.Where(text => !string.IsNullOrWhiteSpace(text)));
            return process.ExitCode == 0;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 2)
        {
            commandNotFound = true;
            output = ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            output = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Recognises privilege failures: an AggregateException counts when any inner exception does;
    /// otherwise the exception and each InnerException below it are checked for
    /// UnauthorizedAccessException, a socket AccessDenied error or one fixed HResult value. Callers
    /// pair it with IsElevated in exception filters, so a relaunch is offered only to unelevated
    /// processes.
    /// </summary>
    internal static bool IsAccessDenied(Exception exception)
    {
        if (exception is AggregateException aggregateException)
        {
            return aggregateException.InnerExceptions.Any(IsAccessDenied);
        }

        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is UnauthorizedAccessException)
            {
                return true;
            }

            if (current is SocketException { SocketErrorCode: SocketError.AccessDenied })
            {
                return true;
            }

            if (current.HResult == -2147024891)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Prints the reason, then restarts the current program elevated with the same arguments and
    /// exits this process with code 0. NoSetup, or Prompt on a console that cannot prompt, prints
    /// requiredStep instead; Prompt otherwise asks first, while Yes skips asking. A failure while
    /// relaunching is reported and the method returns normally, so callers still return afterwards.
    /// </summary>
    internal static void RelaunchAsAdmin(string reason, string[] args, ConfirmationMode confirmationMode, string requiredStep)
    {
        Console.WriteLine(reason);

        if (confirmationMode == ConfirmationMode.NoSetup)
        {
            PrintRequiredStep(requiredStep);
            return;
        }

        if (confirmationMode != ConfirmationMode.Yes && !CanPromptInteractively())
        {
            PrintRequiredStep(requiredStep);
            return;
        }

        if (confirmationMode != ConfirmationMode.Yes &&
            !AnsiConsole.Confirm("Restart as Administrator to continue?", defaultValue: true))
        {
            PrintRequiredStep(requiredStep);
            return;
        }

        Console.WriteLine("Attempting to relaunch as Administrator...");
        try
        {
            // Outside Windows the sudo child runs to completion in this console before this
            // process exits; on Windows the elevated copy is started and this process exits
            // without waiting for it.
            if (!OperatingSystem.IsWindows())
            {
                RelaunchWithSudo(args);
                Environment.Exit(0);
                return;
            }

            // Relaunch the current executable path so both the native executable and
            // the `dotnet OpenRouterProxy.dll` fallback preserve their original mode.
            var exe = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName
                ?? throw new InvalidOperationException("Could not determine the current executable path.");
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                Verb = "runas",
                // Without it the elevated copy starts in the system folder, where the config,
                // certificates and generated files would be looked for and written.
                WorkingDirectory = Directory.GetCurrentDirectory()
            };

            // If we are running via `dotnet dll`, ProcessPath might be the dotnet host.
            // ArgumentList needs the dll path first so the host knows what to run.
            var processFileName = Path.GetFileName(exe);
            // Only the Windows host name dotnet.exe is checked here, since this branch runs on
            // Windows only.
            if (processFileName.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            {
                var dllPath = Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(dllPath))
                {
                    psi.ArgumentList.Add(dllPath);
                }
            }

            foreach (var arg in args)
            {
                psi.ArgumentList.Add(arg);
            }

            // Shell execution with the runas verb asks Windows for elevation; a refused request
            // surfaces as an exception and lands in the catch below, leaving this process running.
            Process.Start(psi);
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERR] Failed to relaunch as Administrator: {ex.Message}");
            Console.WriteLine("Please manually run this application as Administrator.");
        }
    }

    /// <summary>
    /// Runs sudo with the current executable as its first argument, adding the entry assembly path
    /// when the process is the dotnet host, then the original args. No stream is redirected, so
    /// sudo shares this console for its password prompt, and the call blocks until the child exits.
    /// </summary>
    internal static void RelaunchWithSudo(string[] args)
    {
        var exe = Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("Could not determine the current executable path.");
        var psi = new ProcessStartInfo
        {
            FileName = "sudo",
            UseShellExecute = false
        };

        if (Path.GetFileName(exe).Equals("dotnet", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            psi.ArgumentList.Add(exe);

            var dllPath = Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrEmpty(dllPath))
            {
                psi.ArgumentList.Add(dllPath);
            }
        }
        else
        {
            psi.ArgumentList.Add(exe);
        }

        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        using var process = Process.Start(psi);
        process?.WaitForExit();
    }

    /// <summary>
    /// Prompting needs an interactive session with neither standard input nor standard output
    /// redirected; piped or scripted runs fall back to printing manual steps.
    /// </summary>
    internal static bool CanPromptInteractively()
    {
        return Environment.UserInteractive && !Console.IsInputRedirected && !Console.IsOutputRedirected;
    }

    /// <summary>
    /// The same text is written by WriteExampleConfig and embedded in the manual step Main prints,
    /// so both show identical JSON; the key and target values are placeholders to edit.
    /// </summary>
    internal static string BuildExampleConfig()
    {
        return """
        {
          "models": [
            {
              "model_name": "*",
              "target_model": "GLM-5",
              "api_key": "YOUR_API_KEY",
              "api_base": "https://api.z.ai/api/coding/paas/v4"
            }
          ]
        }
        """;
    }

    /// <summary>
    /// Order matters: help and version are answered before the platform check, --hosts exits before
    /// any config or certificate work, and the builder is created before the config check. The
    /// pre-flight then runs the hosts, Root CA and certificate steps in that order, each able to
    /// stop startup, before the config is deserialized and the proxy is built and run.
    /// </summary>
    static void Main(string[] args)
    {
        // These two checks compare exactly, so -H or --Help is not recognised here, unlike flags
        // read through HasFlag, which ignore case.
        if (args.Any(arg => arg is "-h" or "--help"))
        {
            PrintUsage();
            return;
        }

        if (args.Any(arg => arg == "--version"))
        {
            Console.WriteLine(GetVersionString());
            return;
        }

        void PrintUsage()
        {
            Console.WriteLine("OpenRouterProxy");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("  openrouter-proxy [--config <path>] [--port <port>] [--yes|--no-setup] [--verbose|--verbose-body] [--log-folder <path>]");
            Console.WriteLine("  openrouter-proxy --hosts enable|disable|status");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  --config <path>        Path to proxy-config.json. Defaults to the current directory.");
            Console.WriteLine("  --port <port>          HTTPS listen port. Defaults to 443.");
            Console.WriteLine("  --hosts <action>       Manage hosts redirection: enable, disable, or status.");
            Console.WriteLine("  --yes                  Accept setup prompts automatically.");
            Console.WriteLine("  --no-setup             Decline setup prompts automatically.");
            Console.WriteLine("  --verbose              Log proxy target, rule, and model rewrite diagnostics.");
            Console.WriteLine("  --verbose-body         Include request bodies in verbose diagnostics. May log prompts.");
            Console.WriteLine("  --log-folder <path>    Write application logs to a timestamped file in this folder.");
            Console.WriteLine("  --version              Show the tool version.");
            Console.WriteLine("  -h, --help             Show help.");
        }

        bool IsSupportedPlatform()
        {
            return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();
        }

        if (!IsSupportedPlatform())
        {
            Console.WriteLine("OpenRouterProxy currently supports Windows and macOS only.");
            return;
        }

        if (!TryGetConfirmationMode(args, out var confirmationMode))
        {
            return;
        }

        if (!TryGetHostsAction(args, out var hostsAction))
        {
            return;
        }

        // --hosts is a separate mode: it manages the redirection and exits without starting the
        // proxy.
        if (hostsAction.HasValue)
        {
            ManageHostsRedirection(hostsAction.Value, args);
            return;
        }

        string workingDirectory = Directory.GetCurrentDirectory();
        string configPath = GetConfigPath(args, workingDirectory);
        string certPath = FindCertificatePath("openrouter.ai.pem", workingDirectory);
        string keyPath = FindCertificatePath("openrouter.ai-key.pem", workingDirectory);
        int listenPort = GetListenPort(args);
        // --verbose-body implies --verbose, so LogBodies true always comes with Verbose true.
        bool verbose = HasFlag(args, "--verbose") || HasFlag(args, "--verbose-body");
        bool logBodies = HasFlag(args, "--verbose-body");
        string? fileLogPath = GetFileLoggerPath(args, workingDirectory);
        var builder = WebApplication.CreateBuilder(args);

        if (fileLogPath is not null)
        {
            builder.Logging.AddProvider(new OpenRouterProxy.Logging.FileLoggerProvider(fileLogPath));
            Console.WriteLine($"Writing application logs to {fileLogPath}");
        }

        // A missing config ends this run whether or not the example is written; the example holds
        // placeholder values, so the user edits it and runs again.
        if (!File.Exists(configPath))
        {
            Console.WriteLine($"[WARN] proxy-config.json not found. Expected at {configPath}");
            if (ConfirmOrPrintStep(
                    $"Create an example configuration file at '{configPath}'?",
                    confirmationMode,
                    $"Create a configuration file at:\r\n  {configPath}\r\n\r\nExample:\r\n{BuildExampleConfig()}"))
            {
                WriteExampleConfig(configPath);
                Console.WriteLine($"[OK] Example configuration created at {configPath}");
                Console.WriteLine("Edit the API key and target model, then run the tool again.");
            }
            return;
        }

        Console.WriteLine("--- Pre-flight Environment Checks & Repairs ---");

        // 1. Check and repair hosts file
        string hostsFilePath = GetHostsFilePath();
        try
        {
            // ReadAllText throws when the hosts file is missing, unlike the --hosts path, which
            // reads a missing file as empty; that exception is not access-denied and goes to the
            // general catch below.
            string hostsContent = File.ReadAllText(hostsFilePath);
            if (!HostsFileRedirection.IsEnabled(hostsContent))
            {
                Console.WriteLine("[WARN] openrouter.ai is not mapped to 127.0.0.1 in hosts.");
                if (!ConfirmOrPrintStep(
                        "Add '127.0.0.1 openrouter.ai' to the hosts file?",
                        confirmationMode,
                        $"Add this line to:\r\n  {hostsFilePath}\r\n\r\n127.0.0.1 openrouter.ai"))
                {
                    // Declining the hosts change stops startup; no later step runs.
                    return;
                }

                var update = HostsFileRedirection.Enable(hostsContent);
                File.WriteAllText(hostsFilePath, update.Content);
                Console.WriteLine("[OK] Hosts file updated successfully.");
            }
            else
            {
                Console.WriteLine("[OK] Hosts file is configured for openrouter.ai.");
            }
        }
        catch (Exception ex) when (IsAccessDenied(ex) && !IsElevated())
        {
             // After a relaunch attempt this process returns; other hosts errors fall to the next
             // catch, which only prints and lets the Root CA and certificate checks continue.
             RelaunchAsAdmin(
                 "Updating the hosts file requires Administrator privileges.",
                 args,
                 confirmationMode,
                 GetElevatedActionInstructions($"manually add '127.0.0.1 openrouter.ai' to {hostsFilePath}"));
             return;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERR] Could not verify or update hosts file: {ex.Message}");
        }

        // Errors while inspecting the stores count as untrusted, so the install step is offered
        // instead of startup failing.
        bool IsMkcertRootTrusted()
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    return IsMkcertRootTrustedOnMacOS();
                }

                return HasMkcertRootCertificate(StoreLocation.LocalMachine) ||
                       HasMkcertRootCertificate(StoreLocation.CurrentUser);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERR] Could not verify certificate store trust: {ex.Message}");
                return false;
            }
        }

        bool IsMkcertRootTrustedOnMacOS()
        {
            // Success means security exits with 0 for a certificate matching -c mkcert, first in
            // the default keychain search list and then in the System keychain; the output is
            // discarded.
            return TryRunProcess("security", "find-certificate -a -c mkcert", Directory.GetCurrentDirectory(), out _, out _)
                || TryRunProcess("security", "find-certificate -a -c mkcert /Library/Keychains/System.keychain", Directory.GetCurrentDirectory(), out _, out _);
        }

        bool HasMkcertRootCertificate(StoreLocation location)
        {
            using var rootStore = new X509Store(StoreName.Root, location);
            rootStore.Open(OpenFlags.ReadOnly);

            // On Windows any Root store certificate whose subject or issuer contains mkcert,
            // ignoring case, counts as the mkcert Root CA; LocalMachine is checked before
            // CurrentUser.
            return rootStore.Certificates.Any(c =>
                c.Subject.Contains("mkcert", StringComparison.OrdinalIgnoreCase) ||
                c.Issuer.Contains("mkcert", StringComparison.OrdinalIgnoreCase));
        }

        // 2. Check and install mkcert Root CA into the trust store.
        if (IsMkcertRootTrusted())
        {
            Console.WriteLine("[OK] mkcert Root CA is trusted.");
        }
        else
        {
            Console.WriteLine("[WARN] mkcert Root CA is not trusted.");
            if (!ConfirmOrPrintStep(
                    "Run 'mkcert -install' to install and trust the local mkcert Root CA?",
                    confirmationMode,
                    "Run: mkcert -install"))
            {
                return;
            }

            Console.WriteLine("[FIX] Running: mkcert -install");
            // On macOS the install is not attempted unelevated; the process relaunches first, and
            // the elevated copy repeats the whole pre-flight from the start.
            if (OperatingSystem.IsMacOS() && !IsElevated())
            {
                RelaunchAsAdmin(
                    "Installing the mkcert Root CA requires elevated privileges on macOS.",
                    args,
                    confirmationMode,
                    GetElevatedActionInstructions("run 'mkcert -install' manually"));
                return;
            }

            // A zero exit alone is not taken as success: the stores are checked again, and startup
            // stops if the Root CA is still absent.
            if (TryRunProcess("mkcert", "-install", workingDirectory, out var installOutput, out var mkcertNotFound))
            {
                if (IsMkcertRootTrusted())
                {
                    Console.WriteLine("[OK] mkcert Root CA is now trusted.");
                }
                else
                {
                    Console.WriteLine("[ERR] mkcert -install finished, but the mkcert Root CA was not found in the trusted stores.");
                    return;
                }
            }
            else
            {
                if (mkcertNotFound)
                {
                    Console.WriteLine("[ERR] mkcert was not found in PATH. Install mkcert, then run this tool again.");
                    return;
                }

                // A non-zero exit while unelevated is treated as a privilege problem: the mkcert
                // output is shown and a relaunch is offered. When already elevated, the failure is
                // reported and startup stops.
                if (!IsElevated())
                {
                    Console.WriteLine(installOutput);
                    RelaunchAsAdmin(
                        "Installing the mkcert Root CA requires Administrator privileges on this machine.",
                        args,
                        confirmationMode,
                        GetElevatedActionInstructions("run 'mkcert -install' manually"));
                    return;
                }

                Console.WriteLine($"[ERR] mkcert -install failed.{Environment.NewLine}{installOutput}");
                return;
            }
        }

        // 3. Check and generate certificates
        if (!File.Exists(certPath) || !File.Exists(keyPath))
        {
            Console.WriteLine("[WARN] Certificates are missing.");
            if (!ConfirmOrPrintStep(
                    "Generate openrouter.ai.pem and openrouter.ai-key.pem with 'mkcert openrouter.ai'?",
                    confirmationMode,
                    $"Run this from:\r\n  {workingDirectory}\r\n\r\nmkcert openrouter.ai"))
            {
                return;
            }

            Console.WriteLine("[FIX] Attempting to generate certificates with mkcert...");
            // Generation writes into the working directory, so both paths are reset there even if
            // the search had found one of the files elsewhere.
            certPath = Path.Combine(workingDirectory, "openrouter.ai.pem");
            keyPath = Path.Combine(workingDirectory, "openrouter.ai-key.pem");

            // None of the outcomes below returns, so a failed generation continues to config
            // loading, and the listener then falls back to default HTTPS.
            if (TryRunProcess("mkcert", "openrouter.ai", workingDirectory, out var generateOutput, out var mkcertNotFound))
            {
                if (File.Exists(certPath))
                {
                    Console.WriteLine("[OK] Certificates generated successfully.");
                }
                else if (File.Exists(Path.Combine(workingDirectory, "openrouter.ai+1.pem")))
                {
                    File.Move(Path.Combine(workingDirectory, "openrouter.ai+1.pem"), certPath);
                    File.Move(Path.Combine(workingDirectory, "openrouter.ai+1-key.pem"), keyPath);
                    Console.WriteLine("[OK] Certificates generated and renamed.");
                }
                else
                {
                    Console.WriteLine($"[ERR] mkcert finished, but the expected certificate was not created at {certPath}.");
                    Console.WriteLine(generateOutput);
                }
            }
            else if (mkcertNotFound)
            {
                Console.WriteLine("[ERR] mkcert was not found in PATH. Install mkcert, then run this tool again.");
            }
            else
            {
                Console.WriteLine($"[ERR] Could not run 'mkcert openrouter.ai'.{Environment.NewLine}{generateOutput}");
            }
        }
        else
        {
            Console.WriteLine("[OK] Certificates are present.");
        }

        Console.WriteLine("--------------------------------------\n");

        Console.WriteLine($"Loading proxy configuration from {configPath}");
        var configText = File.ReadAllText(configPath);

        // Deserialize config and verify its validity up-front.
        var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Property names match case-insensitively. A document that is the JSON literal null is
        // replaced by an empty ProxyConfig, while malformed JSON throws and stops startup.
        var loadedConfig = JsonSerializer.Deserialize<ProxyConfig>(configText, jsonOptions)
            ?? new ProxyConfig();

        // The config and the diagnostics options are each registered as one shared instance for
        // the proxy's services to resolve.
        builder.Services.AddSingleton(loadedConfig);
        builder.Services.AddSingleton(new ProxyDiagnosticsOptions
        {
            Verbose = verbose,
            LogBodies = logBodies
        });

        // Configure Kestrel for HTTPS with provided certificates.
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Listens on every address at listenPort. The certificate files are checked again
            // inside the callback because generation above may have failed; without them
            // UseHttps() gets no certificate and Kestrel's default applies.
            options.ListenAnyIP(listenPort, listenOptions =>
            {
                if (File.Exists(certPath) && File.Exists(keyPath))
                {
                    var cert = LoadCertificate(certPath, keyPath);
                    listenOptions.UseHttps(cert);
                    Console.WriteLine("Successfully loaded HTTPS certificates.");
                }
                else
                {
                    Console.WriteLine($"Warning: Certificates not found at {certPath}. Falling back to default HTTPS.");
                    listenOptions.UseHttps();
                }
            });
        });

        string fallbackTarget = GetProxyTarget(loadedConfig);

        // One catch-all route sends every path to the single llm-cluster, whose only destination
        // is the address chosen by GetProxyTarget.
        var routes = new[]
        {
            new RouteConfig
            {
                RouteId = "openrouter-route",
                ClusterId = "llm-cluster",
                Match = new RouteMatch { Path = "{**catch-all}" }
            }
        };

        var clusters = new[]
        {
            new ClusterConfig
            {
                ClusterId = "llm-cluster",
                Destinations = new Dictionary<string, DestinationConfig>
                {
                    ["primary"] = new DestinationConfig { Address = fallbackTarget }
                }
            }
        };

        // Routes and clusters are fixed in memory at startup and the config was read once, so
        // edits to proxy-config.json take effect only after a restart; LlmModelTransformProvider
        // is added to the proxy's transforms.
        builder.Services.AddReverseProxy()
            .LoadFromMemory(routes, clusters)
            .AddTransforms<LlmModelTransformProvider>();

        var app = builder.Build();

        app.MapReverseProxy();

        Console.WriteLine($"OpenRouterProxy started on port {listenPort}.");
        Console.WriteLine($"Loaded {loadedConfig.Models.Count} model rules.");
        if (verbose)
        {
            Console.WriteLine($"Verbose proxy diagnostics enabled. Request body logging: {(logBodies ? "enabled" : "disabled")}.");
        }
        try
        {
            // Run blocks until shutdown. An access-denied failure here while unelevated, such as a
            // refused port bind, leads to a relaunch offer whose manual step suggests another
            // --port; other exceptions propagate.
            app.Run();
        }
        catch (Exception ex) when (IsAccessDenied(ex) && !IsElevated())
        {
            RelaunchAsAdmin(
                $"Binding to HTTPS port {listenPort} requires Administrator privileges on this machine.",
                args,
                confirmationMode,
                GetElevatedActionInstructions("choose a different port with --port <port>"));
        }
    }
}
