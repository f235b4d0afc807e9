/*
 * Contract for fetching the friend list with presence and adding a friend by account, both
 * cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WowLauncher.Models;

namespace WowLauncher.Services;

public interface IFriendsPresenceService
{
    Task<IReadOnlyList<FriendPresence>> GetFriendsAsync(CancellationToken ct = default);

    Task<AddFriendResult> AddFriendAsync(string account, CancellationToken ct = default);
}
