namespace OpenRouterProxy;

public static class HostsFileRedirection
{
    public const string Address = "127.0.0.1";
    public const string HostName = "openrouter.ai";
    public const string Marker = "OpenRouterProxy Redirect";
    public const string Entry = "127.0.0.1 openrouter.ai # OpenRouterProxy Redirect";

    private const string DisabledPrefix = "# OpenRouterProxy disabled: ";

    public static bool IsEnabled(string hostsContent)
    {
        return SplitLines(hostsContent).Any(line => IsActiveRedirectLine(line.Text));
    }

    public static HostsRedirectionUpdate Enable(string hostsContent)
    {
        // The active check comes first, so a file with one active line and one disabled line is
        // returned as it is, and the disabled line stays commented.
        if (IsEnabled(hostsContent))
        {
            return new HostsRedirectionUpdate(hostsContent, false);
        }

        var lines = SplitLines(hostsContent);
        var changed = false;
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (!TryGetDisabledRedirectText(line.Text, out var enabledText))
            {
                continue;
            }

            // Every matching disabled line is turned back on, not only the first one, and each
            // keeps its original line ending.
            lines[index] = line with { Text = enabledText };
            changed = true;
        }

        return changed
            ? new HostsRedirectionUpdate(JoinLines(lines), true)
            : new HostsRedirectionUpdate(AppendEntry(hostsContent), true);
    }

    public static HostsRedirectionUpdate Disable(string hostsContent)
    {
        var lines = SplitLines(hostsContent);
        var changed = false;
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (!IsActiveRedirectLine(line.Text))
            {
                continue;
            }

            lines[index] = line with { Text = DisableLine(line.Text) };
            changed = true;
        }

        return changed
            ? new HostsRedirectionUpdate(JoinLines(lines), true)
            : new HostsRedirectionUpdate(hostsContent, false);
    }

    private static bool IsActiveRedirectLine(string line)
    {
        // Only the text before the first '#' is kept, so a line that begins with '#' leaves
        // nothing and is never active.
        var content = line.Split('#', 2)[0].Trim();
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        var fields = content.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return fields.Length >= 2
            && fields[0].Equals(Address, StringComparison.OrdinalIgnoreCase)
            && fields.Skip(1).Any(host => host.Equals(HostName, StringComparison.OrdinalIgnoreCase));
    }

    private static string DisableLine(string line)
    {
        var indentationLength = line.Length - line.TrimStart().Length;
        return line[..indentationLength] + DisabledPrefix + line[indentationLength..];
    }

    private static bool TryGetDisabledRedirectText(string line, out string enabledText)
    {
        enabledText = string.Empty;
        var indentationLength = line.Length - line.TrimStart().Length;
        var indentation = line[..indentationLength];
        var content = line[indentationLength..];

        // The first form is what DisableLine writes. It is accepted only if removing the prefix
        // leaves an active redirect line.
        if (content.StartsWith(DisabledPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var candidate = indentation + content[DisabledPrefix.Length..];
            if (IsActiveRedirectLine(candidate))
            {
                enabledText = candidate;
                return true;
            }
        }

        if (content.StartsWith('#'))
        {
            var candidate = indentation + content[1..].TrimStart();
            if (candidate.Contains(Marker, StringComparison.OrdinalIgnoreCase) && IsActiveRedirectLine(candidate))
            {
                enabledText = candidate;
                return true;
            }
        }

        return false;
    }

    private static string AppendEntry(string hostsContent)
    {
        var newLine = DetectNewLine(hostsContent);
        // Empty content takes the line ending from DetectNewLine, which here is always
        // Environment.NewLine.
        if (hostsContent.Length == 0)
        {
            return Entry + newLine;
        }

        // A file with no trailing line break gets one first. For example, "a\r\nb" becomes
        // "a\r\nb\r\n" + Entry + "\r\n".
        var separator = hostsContent.EndsWith('\n') || hostsContent.EndsWith('\r')
            ? string.Empty
            : newLine;
        return hostsContent + separator + Entry + newLine;
    }

    private static string DetectNewLine(string content)
    {
        // The file's first line break is used. A lone '\r' or '\n' is returned as it is, and
        // "\r\n" is treated as a single break.
        var index = content.IndexOfAny(['\r', '\n']);
        if (index < 0)
        {
            return Environment.NewLine;
        }

        return content[index] == '\r' && index + 1 < content.Length && content[index + 1] == '\n'
            ? "\r\n"
            : content[index].ToString();
    }

    /// <summary>
    /// Each entry keeps the break that ended it. Only a final unterminated line has an empty
    /// NewLine, and empty content gives an empty list. For example, "a\n\nb" gives ("a","\n"),
    /// ("","\n"), ("b","").
    /// </summary>
    private static List<HostsLine> SplitLines(string content)
    {
        var result = new List<HostsLine>();
        var start = 0;
        while (start < content.Length)
        {
            var newLineIndex = content.IndexOfAny(['\r', '\n'], start);
            if (newLineIndex < 0)
            {
                result.Add(new HostsLine(content[start..], string.Empty));
                break;
            }

            var newLineLength = content[newLineIndex] == '\r'
                && newLineIndex + 1 < content.Length
                && content[newLineIndex + 1] == '\n'
                    ? 2
                    : 1;
            result.Add(new HostsLine(content[start..newLineIndex], content[newLineIndex..(newLineIndex + newLineLength)]));
            start = newLineIndex + newLineLength;
        }

        return result;
    }

    private static string JoinLines(IEnumerable<HostsLine> lines)
    {
        // This reverses SplitLines exactly, so lines that were not edited come back unchanged.
        return string.Concat(lines.Select(line => line.Text + line.NewLine));
    }

    private readonly record struct HostsLine(string Text, string NewLine);
}

/// <summary>
/// Changed is false only when Content is the input string returned unchanged.
/// </summary>
public sealed record HostsRedirectionUpdate(string Content, bool Changed);
