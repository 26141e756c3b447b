/*
 * Shared hub for the hosted services: many producers queue strings into a bounded channel of 100
 * that a single consumer reads. It also holds the current user data with a change event, a device
 * list and a queue of process IDs.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace MelleVo.Proctoring.Models;

public class SocketMessageChannel : ISocketMessageChannel
{
    private readonly Channel<string> _channel;
    private readonly ILogger<SocketMessageChannel> _logger;
    public event EventHandler<UserData> UserDataUpdated;
    public string Version =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.x.x.x";
    private const int MaxMessagesInChannel = 100;
    public List<AudioDevice> Devices { get; set; } = new();
    public ConcurrentQueue<int> ProcessToKill { get; private set; }
    public UserData UserData { get; private set; } = new UserData();

    public SocketMessageChannel(ILogger<SocketMessageChannel> logger)
    {
        // When 100 messages are waiting, writers wait for room rather than dropping, as the
        // default full mode is Wait; SingleReader means only one consumer may enumerate
        // ReadAllAsync.
        var options = new BoundedChannelOptions(MaxMessagesInChannel)
        {
            SingleWriter = false,
            SingleReader = true
        };
        
        _channel = Channel.CreateBounded<string>(options);
        ProcessToKill = new ConcurrentQueue<int>();
        _logger = logger;
    }

    public async Task<bool> AddMessageAsync(string message, CancellationToken ct = default)
    {
        // WaitToWriteAsync only reports room; another writer may take it first, so TryWrite can
        // fail and the loop waits again. False means the writer accepts no more writes or
        // cancellation was seen.
        while (await _channel.Writer.WaitToWriteAsync(ct) && !ct.IsCancellationRequested)
        {
            if (_channel.Writer.TryWrite(message))
            {
                _logger.LogInformation("Message queued " + message);
                return true;
            }
        }

        return false;
    }

    public IAsyncEnumerable<string> ReadAllAsync(CancellationToken ct = default)
    {
        return _channel.Reader.ReadAllAsync(ct);
    }

    /// <summary>
    /// The event runs on the caller's thread after the new value is stored, so handlers also see it
    /// through UserData.
    /// </summary>
    public void SetUserData(UserData userData)
    {
        UserData = userData;
        UserDataUpdated?.Invoke(this, userData);
    }
}
