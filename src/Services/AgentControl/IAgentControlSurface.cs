/*
 * Contract for reading agent state and running a named command, both asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace WowLauncher.Services.AgentControl;

public interface IAgentControlSurface
{
    Task<AgentState> GetStateAsync(CancellationToken ct = default);
    Task<AgentCommandResult> InvokeAsync(string command, CancellationToken ct = default);
}
