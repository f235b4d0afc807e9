using System.Net.Sockets;
using WowLauncher.Startup;

namespace WowLauncher.Services;

/// <summary>Whether a realm answers: a TCP connection to its realmlist address.</summary>
public static class RealmPing
{
    /// <summary>The logon port a realmlist address without one means.</summary>
    public const int DefaultPort = 3724;

    /// <summary>Online when the connection is accepted within the timeout; the player count stays unknown.</summary>
    public static async Task<RealmProbe> ProbeAsync(string id, string name, RealmAddress address, TimeSpan timeout, CancellationToken ct = default)
    {
        using var client = new TcpClient();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        bool online;
        try
        {
            await client.ConnectAsync(address.Host.Trim('[', ']'), address.Port ?? DefaultPort, limit.Token).ConfigureAwait(false);
            online = true;
        }
        catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            online = false;
        }
        return new RealmProbe(id, name, address.Value, online, null);
    }
}
