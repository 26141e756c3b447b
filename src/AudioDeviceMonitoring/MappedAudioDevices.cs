/*
 * Two static lookup tables map device key strings to display names, one for allowed headsets and
 * one for blocked headsets.
 */
using System.Collections.Generic;

namespace MelleVo.Proctoring.AudioDeviceMonitoring;

public static class MappedAudioDevices
{
    /// <summary>
    /// Both fields are public and mutable, so any caller can change the tables at runtime. Key
    /// lookups are case-sensitive under the default comparer.
    /// </summary>
    public static Dictionary<string, string> Allowed = new Dictionary<string, string>
    {
        { "046d0a44", "Logitech USB Headset H390" },
        { "054c0c7f", "Sony WH-CH700N" },
    };
    public static Dictionary<string, string> Blocked = new Dictionary<string, string>
    {
        { "0b0e0420", "Jabra SPEAK 510" },
        { "0b0e0422", "Jabra SPEAK 510" },
        { "0b0e245e", "Jabra Link 370" },
        { "0b0e245d", "Jabra Link 370" },
        { "1b3f2008", "USB Audio Device" },
    };
}
