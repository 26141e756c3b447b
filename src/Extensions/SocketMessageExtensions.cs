/*
 * Writes a socket message as one line of JSON, with the camelCase names that TryParseAsJson reads,
 * and queues a new message of a type and payload on the channel.
 */
using System.Text.Json;
using MelleVo.Proctoring.Models;

namespace MelleVo.Proctoring.Extensions;

public static class SocketMessageExtensions
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static string ToJson<T>(this SocketMessage<T> message)
    {
        return JsonSerializer.Serialize(message, Options);
    }

    public static Task<bool> SendAsync<T>(this ISocketMessageChannel channel, string type, T payload, CancellationToken ct = default)
    {
        return channel.AddMessageAsync(new SocketMessage<T>(type, payload).ToJson(), ct);
    }
}
