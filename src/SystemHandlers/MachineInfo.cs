/*
 * Names this machine for the API: its name, user domain, processor count and architecture, joined
 * and Base64-encoded, so the same machine always gives the same string.
 */
using System.Runtime.InteropServices;
using MelleVo.Proctoring.Extensions;

namespace MelleVo.Proctoring.SystemHandlers;

public static class MachineInfo
{
    public static string GetMachineIdentification()
    {
        return $"{Environment.MachineName}|{Environment.UserDomainName}|{Environment.ProcessorCount}|{RuntimeInformation.OSArchitecture}".ToBase64();
    }
}
