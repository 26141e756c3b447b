/*
 * Outer envelope of a socket message: a fixed Type of "app.message" plus a Data part holding the
 * inner type and payload.
 */
namespace MelleVo.Proctoring.Models;

public class SocketMessage<T>
{
    [Obsolete("Used only for Json Deserialization")]
    public SocketMessage() { }

    public SocketMessage(string messageType, T payload)
    {
        Data = new SocketMessageData<T>(messageType, payload);
    }

    public string Type { get; set; } = "app.message";
    public SocketMessageData<T> Data { get; set; }
}
