/*
 * Inner part of a socket message pairing a type string with a typed payload; the parameterless
 * constructor leaves both unset.
 */
namespace MelleVo.Proctoring.Models;

public class SocketMessageData<T>
{
    [Obsolete("Used only for Json Deserialization")]
    public SocketMessageData() { }

    public SocketMessageData(string type, T payload)
    {
        Type = type;
        Payload = payload;
    }
    
    public string Type { get; set; }
    public T Payload { get; set; }
}
