/*
 * Contract for a shared message channel. Text messages go in through AddMessageAsync and come out
 * as an async stream from ReadAllAsync, next to a shared device list, user data and a
 * ProcessToKill queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelleVo.Proctoring.Models;

public interface ISocketMessageChannel
{
    string Version { get; }
    List<AudioDevice> Devices { get; set; }
    UserData UserData { get; }

    /// <summary>
    /// ConcurrentQueue lets one thread enqueue and another dequeue without extra locking.
    /// </summary>
    ConcurrentQueue<int> ProcessToKill { get; }

    Task<bool> AddMessageAsync(string message, CancellationToken ct = default);
    IAsyncEnumerable<string> ReadAllAsync(CancellationToken ct = default);
    void SetUserData(UserData userData);

    event EventHandler<UserData> UserDataUpdated;
}
