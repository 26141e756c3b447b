/*
 * String tags naming each kind of message, kept as constants so that senders and receivers use the
 * same spelling.
 */
namespace MelleVo.Proctoring.SocketServer;

public static class MessageType
{
    /// <summary>
    /// These are const fields, so their values are copied into every referencing assembly at build
    /// time. Changing one means rebuilding those assemblies too.
    /// </summary>
    public const string Connected = "connected";
    public const string DeviceStatus = "device-status";
    public const string AvailableDevices = "available-devices";
    public const string RequestAvailableDevices = "request-available-devices";
    public const string UnknownMessageReceived = "unknown-message-received";
    public const string ProcessTerminationError = "process-termination-error";
    public const string ForbiddenProgram = "forbidden-program";
    public const string KillProgram = "kill-program";
    public const string CurrentPath = "current-path";
    public const string CurrentVersion = "current-version";
    public const string RestartAudioServiceRequest = "restart-audio-service-request";
    public const string RestartAudioServiceStatus = "restart-audio-service-status";
    public const string UserData = "user-data";
}
