using System.Text;
using System.Text.RegularExpressions;

namespace WowLauncher.Services;

internal sealed class IdentityScrubber
{
    /// <summary>
    /// Kept verbatim from the constructor; HomeSpellings trims the trailing slash and refuses
    /// anything of one character or less.
    /// </summary>
    private readonly string _home;
    private readonly string _userName;
    private readonly Regex? _host;

    /// <summary>
    /// Extensions after a common-word host are treated as a file name, so a name like "steam.log"
    /// is not taken for a domain.
    /// </summary>
    private const string FileExtensions =
        "exe|dll|so|sh|py|log|txt|json|conf|cfg|ini|xml|wtf|lua|toc|mpq|dat|bin|cpp|h|c|js|mjs|cs|bat|cmd|ps1|reg|tmp|bak|part|zip|tar|gz|deb|rpm|appimage|desktop|service|lnk";

    /// <summary>Shortest machine-name token we scrub. A shorter name (an empty name, a
    /// one-letter host like `h`) is not scrubbed at all, rather than letting a per-name regex
    /// shred every occurrence of that letter.</summary>
    internal const int MinNameLength = 2;

    /// <summary>Upper bound on decode passes when unwrapping percent-encoding. Real paths
    /// double-encode at most a couple of times; the cap is purely to rule out a pathological
    /// self-re-encoding value looping forever.</summary>
    internal const int MaxDecodePasses = 4;

    /// <summary>
    /// Machine names that are one of these words would otherwise wipe ordinary log vocabulary, so
    /// for them only a dotted hostname is redacted.
    /// </summary>
    internal static readonly IReadOnlySet<string> DiagnosticWords =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "wine", "wine64", "proton", "steam", "umu", "lutris", "heroic", "bottles",
            "mesa", "dxvk", "vkd3d", "vulkan", "opengl", "nvidia", "amd", "intel", "radeon", "geforce",
            "client", "launcher", "game", "gaming", "wow", "hermes", "proxy",
            "windows", "desktop", "laptop", "pc", "computer", "home", "user", "admin", "server",
            "deck", "mac", "macbook",
            "kernel", "system", "error", "warning", "info", "debug"
        };

    /// <summary>Hostnames that come with the OS install, so they identify the operating system, not
    /// this person.</summary>
    internal static readonly IReadOnlySet<string> DefaultHostNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "localhost", "localhost.localdomain",
            "linux", "fedora", "ubuntu", "debian", "archlinux", "arch", "manjaro", "mint", "linuxmint",
            "pop-os", "nobara", "bazzite", "cachyos", "endeavouros", "opensuse", "steamdeck", "kali",
            "raspberrypi", "alpine", "gentoo", "nixos", "void", "zorin", "elementary"
        };

    /// <summary>
    /// Matches a drive-letter or slash-led Users, home or Documents and Settings folder plus the
    /// next segment. A segment with spaces is only taken when a slash follows, so "C:\Users\Jane
    /// Doe\x" becomes "~\x" while trailing prose after a last segment is left alone.
    /// </summary>
    private static readonly Regex ProfilePath = new(
        @"(?:(?<![A-Za-z0-9])[A-Za-z]:(?=[\\/])|(?<![\\/]))" +
        @"[\\/]+(?:Users|home|Documents and Settings)[\\/]+(?:" +
        @"[^\\/:*?""<>|\s%]+(?: [^\\/:*?""<>|\s%]+)*(?=[\\/])" +
        @"|[^\\/:*?""<>|\s%]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A null machine name means the live one is read; an empty or whitespace one disables host
    /// scrubbing.
    /// </summary>
    public IdentityScrubber(string home, string userName, string? machineName = null)
    {
        _home = home ?? "";
        _userName = userName ?? "";

        var name = (machineName ?? SafeMachineName()).Trim();
        // Too short to scrub without also eating unrelated text. An empty name would anchor a regex
        // on "" and hit EVERY position; a one-letter name would mangle things like `libcuda.so.1`.
        if (name.Length < MinNameLength)
        {
            _host = null;
            return;
        }

        // A lookaround rather than a trailing `\b`, so the name is only matched as a whole token.
        if (IsCommonWord(name))
        {
            // The bare common name is kept; only a dotted hostname built on it is redacted.
            // A final file extension is not a domain.
            _host = new Regex(
                @"(?<![\p{L}\p{N}_.-])" + Regex.Escape(name) +
                @"(?:\.[\p{L}\p{N}-]{1,63}){0,7}\.(?!(?:" + FileExtensions + @")(?![\p{L}\p{N}_-]))[\p{L}][\p{L}\p{N}-]{0,62}(?![\p{L}\p{N}_.-])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return;
        }

        // Matches the name with up to eight domain labels, so both "box" and "box.lan.example"
        // become <host>.
        _host = new Regex(
            @"(?<![\p{L}\p{N}_-])" + Regex.Escape(name) + @"(?:\.[\p{L}\p{N}-]{1,63}){0,8}(?![\p{L}\p{N}_-])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>True when <paramref name="name"/> is an OS default hostname or a generic
    /// diagnostic word rather than a host identifier.</summary>
    internal static bool IsCommonWord(string name)
        => DefaultHostNames.Contains(name) || DiagnosticWords.Contains(name);

    /// <summary>
    /// Reading the machine name can throw; an empty result then disables host scrubbing through the
    /// length check.
    /// </summary>
    private static string SafeMachineName()
    {
        try { return Environment.MachineName ?? ""; }
        catch (InvalidOperationException) { return ""; }
    }

    /// <summary>Replaces the name only as a whole identifier, not where it is part of a longer
    /// run of letters or digits.</summary>
    private static string WholeWord(string text, string name, string marker)
        => Regex.Replace(
            text,
            @"(?<![\p{L}\p{N}])" + Regex.Escape(name) + @"(?![\p{L}\p{N}])",
            marker,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Plain identity runs first, then percent-encoded tokens are decoded and scrubbed, so encoded
    /// forms of what is still present are also caught.
    /// </summary>
    public string Scrub(string text, string account)
    {
        text = CleanIdentity(text, account);
        return CleanEncodedTokens(text, account);
    }

    /// <summary>The raw identity substitution (home / host / account / user), without the
    /// percent-decoding pass. <see cref="CleanEncodedTokens"/> also runs it on each decoded
    /// token.</summary>
    internal string CleanIdentity(string text, string account)
    {
        // Try every spelling the home path can take: either slash direction, JSON-escaped, and
        // Wine's drive mapping.
        foreach (var spelling in HomeSpellings())
            text = text.Replace(spelling, "~", StringComparison.OrdinalIgnoreCase);

        // Runs after the exact home spellings, so other users' profile folders and homes on other
        // drives are also reduced to "~".
        text = ProfilePath.Replace(text, "~");

        if (_host is not null)
            text = _host.Replace(text, "<host>");

        // A single-character account is never replaced; two characters need whole-word matching,
        // three or more are replaced as a plain substring.
        var a = account?.Trim();
        if (!string.IsNullOrEmpty(a))
        {
            if (a.Length >= 3)
                text = text.Replace(a, "<account>", StringComparison.OrdinalIgnoreCase);
            else if (a.Length >= 2)
                text = WholeWord(text, a, "<account>");
        }

        // The OS account name under another path: `/mnt/data/<name>/Documents`.
        var user = _userName?.Trim();
        // User names shorter than two characters are skipped so single letters across the text
        // stay intact.
        if (!string.IsNullOrEmpty(user) && user.Length >= 2)
            text = WholeWord(text, user, "<user>");

        return NetworkScrubber.Clean(text);
    }

    /// <summary>
    /// Decodes each percent-bearing non-whitespace token and scrubs the decoded form, so home,
    /// account and user fragments in percent-encoded paths and values are redacted too. A token
    /// that does not decode differently, or whose decoded form cleans to itself, is kept
    /// byte-for-byte.
    /// </summary>
    private string CleanEncodedTokens(string text, string account)
    {
        // Cheap prefilter: no percent sign anywhere means no token can decode differently.
        if (text.IndexOf('%') < 0)
            return text;

        // The builder is created only on the first changed token; until then the original string
        // is returned unchanged.
        StringBuilder? builder = null;
        var copied = 0;
        var i = 0;
        while (i < text.Length)
        {
            if (IsTokenBreak(text[i])) { i++; continue; }

            var start = i;
            var hasPercent = false;
            while (i < text.Length && !IsTokenBreak(text[i]))
            {
                hasPercent |= text[i] == '%';
                i++;
            }

            // Tokens without a percent sign cannot decode differently, so they are skipped
            // unchanged.
            if (!hasPercent)
                continue;

            var token = text.Substring(start, i - start);
            var candidate = DecodeNested(token);
            // When decoding changes nothing, or cleaning leaves the decoded form as is, the
            // original encoded token is kept rather than its decoded form.
            if (candidate == token)
                continue;

            var cleaned = CleanIdentity(candidate, account);
            if (cleaned == candidate)
                continue;

            (builder ??= new StringBuilder(text.Length))
                .Append(text, copied, start - copied)
                .Append(cleaned);
            // Marks how far the original has been copied, so the final append writes only the text
            // after the last replaced token.
            copied = i;
        }

        if (builder is null)
            return text;

        builder.Append(text, copied, text.Length - copied);
        return builder.ToString();
    }

    /// <summary>
    /// Decodes a percent-encoded value until it stops changing, bounded to
    /// <see cref="MaxDecodePasses"/> passes; the cap guarantees termination on a pathological
    /// value that keeps producing a different form. A malformed sequence
    /// (<see cref="UriFormatException"/>) keeps the value decoded so far.
    /// </summary>
    internal static string DecodeNested(string token)
    {
        var current = token;
        for (var pass = 0; pass < MaxDecodePasses; pass++)
        {
            string decoded;
            try
            {
                // For example "%2541" decodes to "%41" then "A"; a third pass returns "A" again
                // and the loop stops.
                decoded = Uri.UnescapeDataString(current);
            }
            catch (UriFormatException)
            {
                // A malformed escape stops decoding; the value from the last good pass is
                // returned.
                break;
            }

            if (decoded == current)
                break;

            current = decoded;
        }

        return current;
    }

    /// <summary>
    /// Quotes and angle brackets end a token so a quoted encoded path is decoded without its
    /// surrounding punctuation.
    /// </summary>
    private static bool IsTokenBreak(char c)
        => char.IsWhiteSpace(c) || c is '"' or '\'' or '<' or '>';

    private IEnumerable<string> HomeSpellings()
    {
        // A token longer than one character, so blank-home or root path tests do not erase slashes.
        if (string.IsNullOrEmpty(_home) || _home.Length <= 1)
            return Array.Empty<string>();

        // "/home/jo/" and "/home/jo" yield the same spellings; a home of "/" trims to empty and
        // yields none.
        var h = _home.TrimEnd('\\', '/');
        if (h.Length <= 1)
            return Array.Empty<string>();

        var slash = h.Replace('/', '\\');
        var forward = h.Replace('\\', '/');

        // Longest first so a "Z:" or doubled-backslash form is replaced whole before a shorter
        // spelling inside it leaves a stray prefix.
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            h,
            slash,
            forward,
            h.Replace("\\", "\\\\"),               // the same path after a JSON serializer escaped it
            slash.Replace("\\", "\\\\"),
            "Z:" + slash,                           // Wine's default drive mapping
            "Z:" + slash.Replace("\\", "\\\\"),
            "Z:" + forward
        }.Where(x => x.Length > 1).OrderByDescending(x => x.Length).ToList();
    }

}
