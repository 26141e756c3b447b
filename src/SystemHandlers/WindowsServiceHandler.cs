/*
 * Restarts the Windows audio service in a fixed order: stop it, wait until it has stopped, start
 * it, then wait until it is running, logging each step.
 */
using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace MelleVo.Proctoring.SystemHandlers;

public static class WindowsServiceHandler
{
    public static Task<bool> RestartAudioService(ILogger logger)
    {
        using var audioService = new ServiceController("Audiosrv");
        try
        {
            audioService.Stop();
            // WaitForStatus is given no timeout, so the call blocks here and Start is issued only
            // after the service has fully stopped.
            audioService.WaitForStatus(ServiceControllerStatus.Stopped);
            logger.LogInformation("AudioService stopped");
            audioService.Start();
            audioService.WaitForStatus(ServiceControllerStatus.Running);
            logger.LogInformation("AudioService Started");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Fail to RestartAudioService");
            return Task.FromResult(false);
        }
    }
}
