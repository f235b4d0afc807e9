using System.Text.RegularExpressions;

namespace WowLauncher.Services;

/// <summary>
/// IdentityScrubber's last pass: network identities. IP addresses (loopback kept), MAC addresses
/// and email addresses become markers.
/// </summary>
internal static class NetworkScrubber
{
    private static readonly Regex Email = new(
        @"[\p{L}\p{N}._%+-]+@[\p{L}\p{N}-]+(?:\.[\p{L}\p{N}-]+)+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Mac = new(
        @"(?<![0-9A-Fa-f:-])[0-9A-Fa-f]{2}(?:([:-])[0-9A-Fa-f]{2})(?:\1[0-9A-Fa-f]{2}){4}(?![0-9A-Fa-f:-])", RegexOptions.Compiled);

    private static readonly Regex IPv4 = new(
        @"(?<![\d.])(?!127\.)(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?![\d.])", RegexOptions.Compiled);

    // The full eight groups, or a shortened form with "::" between hex groups (fe80::1, 2001:db8::5).
    private static readonly Regex IPv6 = new(
        @"(?<![\w:])(?:(?:[0-9A-Fa-f]{1,4}:){7}[0-9A-Fa-f]{1,4}|[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4})*::(?:[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4})*)?)(?![\w:])",
        RegexOptions.Compiled);

    public static string Clean(string text)
    {
        text = Email.Replace(text, "<email>");
        text = Mac.Replace(text, "<mac>");
        text = IPv6.Replace(text, "<ip>");
        return IPv4.Replace(text, "<ip>");
    }
}
