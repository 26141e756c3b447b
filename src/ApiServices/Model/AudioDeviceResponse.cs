/*
 * One audio device record from the devices endpoint; Approved carries the service's verdict on
 * that device.
 */
namespace MelleVo.Proctoring.ApiServices.Model
{
   public class AudioDeviceResponse
	{
        public int Id { get; set; }
        public string Brand { get; set; }
        public string VendorId { get; set; }
        public string Model { get; set; }
        public string DeviceId { get; set; }
        public bool Approved { get; set; }
    }
}
