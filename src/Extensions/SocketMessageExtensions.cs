/*
 * Writes a socket message as one line of JSON, with the camelCase names that TryParseAsJson reads.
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
}
