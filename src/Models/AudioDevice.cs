/*
 * Turns an NAudio endpoint into a plain device record: it reads vendor, product and bus type from
 * the device, builds a display name, and authorizes the device only if its ID pair is allowed.
 */
using MelleVo.Proctoring.AudioDeviceMonitoring;
using MelleVo.Proctoring.Extensions;

namespace MelleVo.Proctoring.Models;

public class AudioDevice
{
    public string UnmanagedId { get; set; }
    public string Name { get; set; }
    public string ShortName { get; set; }
    public string Id { get; set; }
    public bool IsActive { get; set; }
    public bool IsAuthorized { get; set; }
    public string VendorId { get; set; }
    public string ProductId { get; set; }
    public string DeviceType { get; set; }
    public string DeviceWebName { get; set; }
    public string DevicePropertyValue { get; set; }
    
    public AudioDevice()
    {
        
    }

    public AudioDevice(NAudio.CoreAudioApi.MMDevice device, bool isActive = false)
    {
        var (vendorId, productId, deviceType, propertyValue) = device.GetVendorAndProductId();

        // Example: type "USB" with vendorId "1234" and productId "ABCD" gives " (1234:ABCD)";
        // other types add nothing.
        var deviceTypeInfo = deviceType switch
        {
            "Bluetooth" => " (Bluetooth)",
            "USB" => $" ({vendorId}:{productId})",
            _ => ""
        };
        // A USB device with both IDs empty yields " (:)", which is dropped so the web name is just
        // the friendly name.
        if (deviceTypeInfo == " (:)")
        {
            deviceTypeInfo = "";
        }
        
        Id = device.ID;
        UnmanagedId = device.InstanceId;
        ShortName = device.DeviceFriendlyName;
        Name = device.FriendlyName;
        IsActive = isActive;
        VendorId = vendorId;
        ProductId = productId;
        // Must follow the VendorId and ProductId assignments, because ValidateDevice reads them.
        IsAuthorized = ValidateDevice();
        DeviceType = deviceType;
        DeviceWebName = device.FriendlyName + deviceTypeInfo;
        DevicePropertyValue = propertyValue;
    }

    /// <summary>
    /// The key is both IDs joined with no separator, so "1234" and "ABCD" look up "1234ABCD"; a
    /// blank ID gives false.
    /// </summary>
    public bool ValidateDevice()
    {
        return !string.IsNullOrWhiteSpace(VendorId)
               && !string.IsNullOrWhiteSpace(ProductId)
               && MappedAudioDevices.Allowed.ContainsKey(VendorId + ProductId);
    }
}
