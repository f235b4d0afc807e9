/*
 * A contract for startup work that runs under a cancellation token and raises an event when a
 * launcher update starts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WowLauncher.ViewModels;

public interface IStartupWork
{
    event EventHandler LauncherUpdateStarted;
    Task RunAsync(CancellationToken ct);
}
