/*
 * Reads an audio endpoint's Plug and Play id, such as "{1}.USB\VID_046D&PID_0A44&MI_00\..." or
 * "{2}.BTHENUM\{...}_VID&0002054C_PID&0C7F\...", and takes the bus, vendor id and product id from
 * it.
 */
using System.Text.RegularExpressions;
using NAudio.CoreAudioApi;

namespace MelleVo.Proctoring.Extensions;

public static class MMDeviceExtensions
{
    /// <summary>
    /// The endpoint property that holds the Plug and Play id of the device behind the endpoint.
    /// </summary>
    private static readonly PropertyKey DeviceInstanceIdKey = new(new Guid("b3f8fa53-0004-438e-9003-51a46e139bfc"), 2);

    /// <summary>
    /// Ids come back as lower-case hex, as MappedAudioDevices keys them: "046d" and "0a44". A
    /// Bluetooth vendor id carries four digits naming its source first ("0002054C"), which are
    /// dropped. deviceType is "USB", "Bluetooth" or the bus as the id names it ("HDAUDIO"); an
    /// id without VID or PID gives empty strings for them.
    /// </summary>
    public static (string vendorId, string productId, string deviceType, string propertyValue) GetVendorAndProductId(this MMDevice device)
    {
        var propertyValue = device.Properties.Contains(DeviceInstanceIdKey)
            ? device.Properties[DeviceInstanceIdKey].Value as string ?? ""
            : "";

        var bus = Regex.Match(propertyValue, @"^(?:\{[^}]*\}\.)?([^\\]*)").Groups[1].Value.ToUpperInvariant();
        var deviceType = bus switch
        {
            "USB" => "USB",
            "BTHENUM" => "Bluetooth",
            _ => bus
        };
        var vendorId = Regex.Match(propertyValue, @"VID[_&](?:[0-9A-F]{4})?([0-9A-F]{4})", RegexOptions.IgnoreCase).Groups[1].Value;
        var productId = Regex.Match(propertyValue, @"PID[_&]([0-9A-F]{4})", RegexOptions.IgnoreCase).Groups[1].Value;

        return (vendorId.ToLowerInvariant(), productId.ToLowerInvariant(), deviceType, propertyValue);
    }
}
