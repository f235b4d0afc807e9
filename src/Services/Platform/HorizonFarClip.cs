/*
 * Decides whether the horizonfarclip values in a client's Config.wtf fit the farclip value and
 * removes them when they do not. Decide reads the lines, and a NUL byte or any farclip-naming line
 * not written as SET name "number" makes it Unsure. Otherwise it lists the horizon values below
 * the farclip bound or above Max, and Ensure then deletes every horizonfarclip line and logs the
 * verdict. For example, farclip "400.5" gives a bound of 401 + 528 = 929, so "929" and "2112.0"
 * pass while "2112.5" is dropped.
 */
using System.Text.RegularExpressions;
using Serilog;

namespace WowLauncher.Services.Platform;

internal static class HorizonFarClip
{
    internal const string Key = "horizonfarclip";
    internal const string FarClipKey = "farclip";

    internal const int Max = 2112;

    internal const int AboveFarClip = 528;

    internal const int DefaultFarClip = 350;

    private const string Plain = @"(?:0|[1-9][0-9]*)(?:\.[0-9]*)?";

    internal static bool IsAccepted(string horizon, string farClip)
    {
        ArgumentNullException.ThrowIfNull(horizon);

        var low = LowerBound(farClip);

        // The value must be a plain number, at least the farclip bound, and below Max, or exactly
        // Max with a zero fraction.
        return low != null && PlainNumber.IsMatch(horizon) && Whole(horizon) is { } value && value >= low.Value && (value < Max || (value == Max && !HasFraction(horizon)));
    }

    // The lowest horizon distance accepted for a farclip value; null when the farclip value is not a plain number.
    internal static int? LowerBound(string farClip)
    {
        // A missing or empty farclip (SET farclip "") is treated as 350, giving a bound of 878.
        if (string.IsNullOrEmpty(farClip)) return DefaultFarClip + AboveFarClip;

        if (!PlainNumber.IsMatch(farClip)) return null;

        // A nonzero fraction rounds up, so "400.5" counts as 401.
        return Whole(farClip) + (HasFraction(farClip) ? 1 : 0) + AboveFarClip;
    }

    // Each line of the config, read as Latin-1 with a trailing carriage return stripped.
    internal static IReadOnlyList<string> Lines(byte[] config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Latin-1 maps each byte to one char, so any byte content decodes.
        return [.. System.Text.Encoding.Latin1.GetString(config).Split('\n').Select(static line => line.EndsWith('\r') ? line[..^1] : line)];
    }

    /// <summary>
    /// The NUL check runs on the raw bytes, not on the decoded lines.
    /// </summary>
    internal static Decision Decide(byte[] config) => Decide(Lines(config), Array.IndexOf(config, (byte)0) >= 0);

    internal static Decision Decide(IReadOnlyList<string> lines, bool hasNul)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // The match is a case-insensitive substring, so it also counts comments or other text
        // naming horizonfarclip.
        if (!lines.Any(static l => NamesHorizon.IsMatch(l))) return new(Verdict.Keep, null, []);

        if (hasNul) return new(Verdict.Unsure, null, []);

        string? farClip = null;
        var refused = new List<string>();

        // horizonfarclip lines also match the farclip pattern, so they are tried against the
        // horizon form first. When farclip is set twice, the last line wins.
        foreach (var line in lines.Where(static l => NamesFarClip.IsMatch(l)))
        {
            if (ClearHorizon.Match(line) is { Success: true } horizon)
            {
                refused.Add(horizon.Groups[1].Value);
            }
            else if (ClearFarClip.Match(line) is { Success: true } far)
            {
                farClip = far.Groups[1].Value;
            }
            else
            {
                return new(Verdict.Unsure, null, []);
            }
        }

        // farClip is null, empty or a plain number here, so LowerBound never returns null in this
        // call.
        var drop = refused.Where(v => !IsAccepted(v, farClip)).ToList();

        if (drop.Count == 0) return new(Verdict.Keep, farClip, drop);

        var low = LowerBound(farClip);

        // NoFit means the bound exceeds 2112, i.e. the rounded-up farclip is above 1584, so no
        // horizon value could be accepted.
        return new(low > Max ? Verdict.NoFit : Verdict.Drop, farClip, drop);
    }

    // Start-time cleanup of the client's Config.wtf. Returns false when the directory is missing or the file could not be read or rewritten.
    internal static bool Ensure(string clientDirectory, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(log);

        if (string.IsNullOrWhiteSpace(clientDirectory)) return false;

        try
        {
            if (!Directory.Exists(clientDirectory)) return false;

            var path = Path.Combine(clientDirectory, "WTF", "Config.wtf");
            // A missing config holds nothing to clean, so it counts as success.
            if (!File.Exists(path)) return true;

            var decision = Decide(File.ReadAllBytes(path));
            if (decision.Verdict == Verdict.Keep) return true;

            // Every line naming horizonfarclip is removed, including accepted ones, leaving the
            // client on its default.
            WtfFile.RemoveLines(path, static line => NamesHorizon.IsMatch(line));

            var refused = string.Join(", ", decision.Refused);
            switch (decision.Verdict)
            {
                case Verdict.NoFit:
                    log.Warning(
                        "Removed horizonfarclip {Values} from {Config}, but farclip {FarClip} leaves no horizon distance the client takes: the band across the sky stays until farclip is {Limit} or less",
                        refused, path, decision.FarClip, Max - AboveFarClip);
                    break;

                case Verdict.Unsure:
                    log.Information(
                        "Removed every horizonfarclip line from {Config}: a line naming farclip is not written as SET name \"number\", or the file holds a NUL byte, so it is not clear which horizon distance the client takes; it uses its default {Max} now",
                        path, Max);
                    break;

                default:
                    log.Information(
                        "Removed horizonfarclip {Values} from {Config}: the client is sure to take {Min} to {Max}, outside that it can draw the horizon as a band across the sky; it uses its default {Max} now",
                        refused, path, LowerBound(decision.FarClip), Max);
                    break;
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or System.Security.SecurityException)
        {
            log.Warning("The horizon distance could not be checked in {Dir} ({Error}); the game starts without it", clientDirectory, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Parts longer than six digits become 999_999, which stays far above Max and cannot overflow
    /// int.
    /// </summary>
    private static int Whole(string plain) => plain.Split('.')[0] is { Length: <= 6 } whole ? int.Parse(whole, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture) : 999_999;

    // ".5" and ".50" are the same value, and ".0" counts as no fraction.
    private static bool HasFraction(string plain) => plain.Split('.') is [_, var fraction] && fraction.Any(static c => c != '0');

    private static readonly Regex NamesHorizon = new("[Hh][Oo][Rr][Ii][Zz][Oo][Nn][Ff][Aa][Rr][Cc][Ll][Ii][Pp]", RegexOptions.CultureInvariant);
    private static readonly Regex NamesFarClip = new("[Ff][Aa][Rr][Cc][Ll][Ii][Pp]", RegexOptions.CultureInvariant);
    /// <summary>
    /// The number is optional here, so SET farclip "" matches with an empty group.
    /// </summary>
    private static readonly Regex ClearFarClip = new($@"\ASET {FarClipKey} ""({Plain})?""\z", RegexOptions.CultureInvariant);
    private static readonly Regex ClearHorizon = new($@"\ASET {Key} ""({Plain})""\z", RegexOptions.CultureInvariant);
    private static readonly Regex PlainNumber = new($@"\A{Plain}\z", RegexOptions.CultureInvariant);

    internal enum Verdict
    {
        Keep,
        Drop,
        NoFit,
        Unsure,
    }

    /// <summary>
    /// Refused holds only the values that failed, and it is empty for Keep and Unsure.
    /// </summary>
    internal sealed record Decision(Verdict Verdict, string? FarClip, IReadOnlyList<string> Refused);
}
