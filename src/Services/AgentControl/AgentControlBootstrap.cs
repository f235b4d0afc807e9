using WowLauncher.Services.AgentControl;

namespace WowLauncher.Services.AgentControl;

/// <summary>
/// Starts agent control during app launch without trusting it: loopback-only, ephemeral
/// port, locally-generated token, and a 0600 handshake file. Any failure is logged and
/// swallowed — the agent tooling simply cannot connect — so a slammed port or a full disk
/// can never take the launcher down.
/// </summary>
internal static class AgentControlBootstrap
{
    /// <param name="writeHandshake">
    /// Seam for the handshake write, so a test can prove the "couldn't write the handshake"
    /// path tears the listener down — a real file write rarely fails once a server is bound.
    /// </param>
    internal static Started? TryStart(
        IAgentControlSurface surface, Serilog.ILogger log, int port, string stateDir,
        Func<string, int, string, string>? writeHandshake = null)
    {
        writeHandshake ??= AgentControlHandshake.Write;
        // Declared outside the try so the catch can close a listener that was already created or
        // started when a later step threw.
        AgentControlServer? server = null;
        try
        {
            server = new AgentControlServer(surface, log);
            server.Start(port);
            // Runs only after Start, so the handshake records the port and token the running
            // server reports, not the requested port.
            var handshakePath = writeHandshake(stateDir, server.Port, server.Token);
            return new Started(server, handshakePath);
        }
        catch (Exception ex)
        {
            log.Error(ex, "Agent control could not start — continuing without it");
            // Null here means the constructor threw, so there is no listener to close.
            if (server is not null)
            {
                // Probably a 0600 handshake write failure — but dispose cannot be allowed to
                // throw into the caller, and the error just logged must stay the real one.
                try { server.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
                catch (Exception cleanupEx)
                {
                    log.Warning(cleanupEx, "Agent control: closing the listener failed");
                }
            }
            // A handshake pointing at a dead listener is worse than none.
            AgentControlHandshake.Delete(stateDir);
            // Callers must treat null as "run without agent control".
            return null;
        }
    }

    internal sealed record Started(AgentControlServer Server, string HandshakePath);
}
