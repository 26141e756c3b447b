/*
 * Contract for the central service calls: fetching allowed devices, matching devices by id,
 * reporting unknown devices and suspicious programs, and fetching forbidden programs.
 */
using MelleVo.Proctoring.ApiServices.Model;
using MelleVo.Proctoring.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelleVo.Proctoring.ApiServices
{
    public interface IApiServiceClient
    {
        List<AudioDeviceResponse> GetAllowedDevices();
        List<AudioDeviceResponse> GetDevicesByPidAndVid(IEnumerable<AudioDevice> devices);
        void AddUnknownDevices(IEnumerable<AudioDeviceCreateRequest> devices);
        List<ProcessResponse> GetUnallowedProcesses();
        Task AddSuspiciousProcess(SuspiciousProcess process);
    }
}
