/*
 * Extends the device record with user and machine details, so one POST body carries both sets of
 * fields.
 */
namespace MelleVo.Proctoring.ApiServices.Model
{
   public class AudioDeviceCreateRequest : AudioDeviceResponse
	{
        public string UserIP { get; set; }
        public int UserId { get; set; }
        public string MachineIdentification { get; set; }
    }
}
