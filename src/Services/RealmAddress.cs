namespace WowLauncher.Services;

/// <summary>
/// Normalized form of a single realmlist target: <see cref="Host"/> plus an optional explicit TCP port.
/// </summary>
/// <param name="Host">Hostname or IPv4 dotted-quad, e.g. <c>logon.example.com</c> or <c>127.0.0.1</c>. Never empty.</param>
/// <param name="Port">Explicit <c>1..65535</c> TCP port, or <c>null</c> when none was given.</param>
public sealed record RealmAddress(string Host, int? Port)
{
    /// <summary>Canonical single-line representation; what gets written to the realmlist <c>set realmlist</c> row.</summary>
    public string Value => Port is int port ? $"{Host}:{port}" : Host;

    /// <summary>
    /// Split raw text into host/optional port after validating it with
    /// <see cref="ClientService.IsValidRealmlistAddress"/>.
    /// Returns <c>null</c> for inputs that fail validation.
    /// </summary>
    public static RealmAddress? Parse(string? raw)
    {
        string trimmed = raw?.Trim() ?? "";
        if (!ClientService.IsValidRealmlistAddress(trimmed)) return null;

        // Locate the trailing port split on the rightmost colon, past any closing bracket.
        string hostPart = trimmed;
        int? portPart = null;
        int closeBracket = trimmed.LastIndexOf(']');
        int colon = trimmed.LastIndexOf(':');
        // A colon splits off a port only if it is after any ']', not first or last, and the only
        // colon unless brackets exist: "[::1]:80" splits, "a::b" stays whole.
        if (colon > closeBracket && colon > 0 && colon < trimmed.Length - 1
            && (closeBracket >= 0 || trimmed.IndexOf(':') == colon))
        {
            // A bad or out-of-range port rejects the input rather than staying in the host.
            if (!int.TryParse(trimmed[(colon + 1)..], out int port) || port < 1 || port > 65535)
                return null;
            hostPart = trimmed[..colon];
            portPart = port;
        }

        // A split host is never empty because colon > 0, so this catches empty input that passed
        // validation.
        if (string.IsNullOrEmpty(hostPart)) return null;
        return new RealmAddress(hostPart, portPart);
    }
}
