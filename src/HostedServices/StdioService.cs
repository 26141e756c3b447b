/*
 * The conversation with the exam application, in JSON lines over standard input and output. It is
 * the one reader of the socket channel and writes each queued message to standard output as a line.
 * It reads standard input a line at a time and answers or hands on each message by its data type;
 * the end of standard input means the exam application is gone, and the host stops.
 */
using System.Text.Json;
using MelleVo.Proctoring.Extensions;
using MelleVo.Proctoring.Models;
using MelleVo.Proctoring.SocketServer;
using MelleVo.Proctoring.SystemHandlers;

namespace MelleVo.Proctoring.HostedServices;

public class StdioService : IHostedService
{
    private readonly ISocketMessageChannel _socketMessageChannel;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<StdioService> _logger;
    private readonly CancellationTokenSource _stopping = new();
    private Task _writing = Task.CompletedTask;

    public StdioService(ISocketMessageChannel socketMessageChannel, IHostApplicationLifetime lifetime, ILogger<StdioService> logger)
    {
        _socketMessageChannel = socketMessageChannel;
        _lifetime = lifetime;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var input = Console.In;
        var output = Console.Out;
        _writing = Task.Run(() => WriteMessagesAsync(output, _stopping.Token));
        // Lines are read once every service has started, so the devices are known when they are
        // asked for; Console.In reads synchronously even when called as async, hence Task.Run.
        _lifetime.ApplicationStarted.Register(() => Task.Run(() => ReadMessagesAsync(input, _stopping.Token)));

        await _socketMessageChannel.SendAsync<object?>(MessageType.Connected, null, _stopping.Token);
        await _socketMessageChannel.SendAsync(MessageType.CurrentPath, AppContext.BaseDirectory, _stopping.Token);
        await _socketMessageChannel.SendAsync(MessageType.CurrentVersion, _socketMessageChannel.Version, _stopping.Token);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping.Cancel();
        await _writing;
    }

    private async Task WriteMessagesAsync(TextWriter output, CancellationToken ct)
    {
        try
        {
            await foreach (var message in _socketMessageChannel.ReadAllAsync(ct))
            {
                await output.WriteLineAsync(message);
                await output.FlushAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ReadMessagesAsync(TextReader input, CancellationToken ct)
    {
        string? line;
        while ((line = await input.ReadLineAsync()) != null && !ct.IsCancellationRequested)
        {
            try
            {
                await HandleAsync(line);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fail to handle message " + line);
            }
        }

        _logger.LogInformation("Standard input closed");
        _lifetime.StopApplication();
    }

    private async Task HandleAsync(string line)
    {
        line.TryParseAsJson<SocketMessage<JsonElement>>(out var message);
        switch (message?.Data?.Type)
        {
            case MessageType.RequestAvailableDevices:
                await _socketMessageChannel.SendAsync(MessageType.AvailableDevices, _socketMessageChannel.Devices, _stopping.Token);
                break;
            case MessageType.UserData when line.TryParseAsJson<SocketMessage<UserData>>(out var userData) && userData.Data.Payload != null:
                _socketMessageChannel.SetUserData(userData.Data.Payload);
                break;
            case MessageType.KillProgram when line.TryParseAsJson<SocketMessage<int>>(out var kill):
                _socketMessageChannel.ProcessToKill.Enqueue(kill.Data.Payload);
                break;
            case MessageType.RestartAudioServiceRequest:
                await _socketMessageChannel.SendAsync(MessageType.RestartAudioServiceStatus, await WindowsServiceHandler.RestartAudioService(_logger), _stopping.Token);
                break;
            default:
                await _socketMessageChannel.SendAsync(MessageType.UnknownMessageReceived, line, _stopping.Token);
                break;
        }
    }
}
