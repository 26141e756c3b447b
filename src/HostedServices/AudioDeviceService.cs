/*
 * Watches the computer's audio output endpoints and keeps a list of the present ones, marking
 * which one is the default and whether each is authorized. The constructor loads the allowed
 * device map from the API. StartAsync restarts the audio service, registers for endpoint
 * notifications and takes a first snapshot. Default-device changes and user-data updates then
 * rebuild or re-check that snapshot through UpdateState and UpdateDevicesInformation.
 * UpdateDevicesInformation updates the shared allowed and blocked maps and reports devices the API
 * doesn't know. Each rebuild pushes the active device and the full list over the socket channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using MelleVo.Proctoring.ApiServices;
using MelleVo.Proctoring.ApiServices.Model;
using MelleVo.Proctoring.AudioDeviceMonitoring;
using MelleVo.Proctoring.Extensions;
using MelleVo.Proctoring.Models;
using MelleVo.Proctoring.SocketServer;
using MelleVo.Proctoring.SystemHandlers;

namespace MelleVo.Proctoring.HostedServices;

public class AudioDeviceService : IHostedService, IMMNotificationClient
{
    private readonly ISocketMessageChannel _socketMessageChannel;

    private readonly ILogger<AudioDeviceService>? _logger;
    private readonly IApiServiceClient _apiService;
    /// <summary>
    /// Rebuilt by every UpdateState and holds only active endpoints that have a friendly name;
    /// UpdateDevicesInformation sends it to the API and sets IsAuthorized on these same objects.
    /// </summary>
    private readonly List<AudioDevice> _devicesAvailable = new List<AudioDevice>();
    private readonly MMDeviceEnumerator _deviceEnumerator;
    private readonly TelemetryClient _telemetryClient;

    /// <summary>
    /// Static, so it is shared by every instance; it holds the last default render id that was
    /// handled, so a repeated notification for the same id is dropped.
    /// </summary>
    private static string _lastDeviceIdChanged = string.Empty;
    /// <summary>
    /// MinValue means never updated: MinValue plus 30 minutes is always in the past, so the next
    /// UpdateDevicesInformation call queries the API.
    /// </summary>
    private static DateTime _lastDeviceListUpdated = DateTime.MinValue;

    public AudioDeviceService(
        IApiServiceClient apiService,
        ISocketMessageChannel socketMessageChannel,
        ILogger<AudioDeviceService> logger,
        TelemetryClient telemetryClient)
    {
        _socketMessageChannel = socketMessageChannel;
        _logger = logger;
        _telemetryClient = telemetryClient;
        _deviceEnumerator = new MMDeviceEnumerator();

        _apiService = apiService;
        // The handler is attached whatever the API answers below.
        socketMessageChannel.UserDataUpdated += SocketMessageChannelOnUserDataUpdated;
        // The allowed list is fetched synchronously here, before StartAsync runs.
        var response = _apiService.GetAllowedDevices();
        if (response == null || response.Count == 0)
        {
            return;
        }

        foreach (AudioDeviceResponse device in response)
        {
            // Keys join the lowercased vendor and device ids, for example "AB" and "CD" give
            // "abcd"; TryAdd keeps the first entry when a key repeats.
            MappedAudioDevices.Allowed.TryAdd(device.VendorId.ToLower() + device.DeviceId.ToLower(),
                                              device.Brand + " " + device.Model);
        }

        _logger.LogInformation($"Dispositivos adicionados via api {response.Count}");
    }

    private void SocketMessageChannelOnUserDataUpdated(object sender, UserData e)
    {
        // Forced, so new user data always re-queries the API and bypasses the 30-minute window.
        UpdateDevicesInformation(true);
    }

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        // Only output devices matter here; the same default id can be reported again, for example
        // once per role, and is handled only once.
        if (flow != DataFlow.Render || defaultDeviceId == _lastDeviceIdChanged)
        {
            return;
        }

        HandleDefaultAudioDeviceChange(defaultDeviceId);
        _lastDeviceIdChanged = defaultDeviceId;
    }

    public void OnDeviceAdded(string pwstrDeviceId)
    {
        // Only resets the timer: the list isn't rebuilt here, but the next UpdateState will query
        // the API again.
        _lastDeviceListUpdated = DateTime.MinValue;
        _logger.LogInformation("OnDeviceAdded\n Device Id -->{0}", pwstrDeviceId);
    }

    public void OnDeviceRemoved(string deviceId)
    {
        _logger.LogInformation("OnDeviceRemoved\n Device Id -->{0}", deviceId);
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState)
    {
        _logger.LogInformation("OnDeviceStateChanged\n Device Id -->{0} : Device State {1}", deviceId, newState);
    }

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
        _logger.LogInformation("OnDeviceStateChanged\n Device Id -->{0} : key {1}", pwstrDeviceId, key);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("AudioDeviceService Started");

        // The restart result is sent as a bool message before any endpoint is read.
        bool hasSuccessRestart = await WindowsServiceHandler.RestartAudioService(_logger);
        await _socketMessageChannel.AddMessageAsync(new SocketMessage<bool>(MessageType.RestartAudioServiceStatus, hasSuccessRestart).ToJson(), cancellationToken);

        // The callback is registered before the first snapshot, so changes made after this point
        // raise notifications.
        _deviceEnumerator.RegisterEndpointNotificationCallback(this);
        UpdateState(GetEndpoints());
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("AudioDeviceService Stopped");
        _deviceEnumerator.Dispose();
        return Task.CompletedTask;
    }

    private void HandleDefaultAudioDeviceChange(string defaultDeviceId)
    {
        var endpoints = GetEndpoints();

        // device is null when the id isn't among the enumerated endpoints; the log line then shows
        // empty values.
        var device = endpoints.FirstOrDefault(d => d.ID == defaultDeviceId);
        _logger.LogInformation("{0} - {1} - {2}", device?.DeviceFriendlyName, device?.State, device?.ID);
        // The known id is passed on, so UpdateState skips asking for the default endpoint.
        UpdateState(endpoints, defaultDeviceId);
    }

    // Enumerate all render endpoints including disconnected and disabled.
    private MMDeviceCollection GetEndpoints()
    {
        return _deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.All);
    }

    private void UpdateState(MMDeviceCollection endpoints, string? defaultDeviceId = null)
    {
        // Notifications and user data come on different threads; the list is rebuilt by one at a
        // time.
        lock (_devicesAvailable)
        try
        {
            // At startup no id is given, so the default multimedia render endpoint counts as
            // active.
            if (string.IsNullOrWhiteSpace(defaultDeviceId))
            {
                var defaultRender = _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                defaultDeviceId = defaultRender.ID;
            }

            _devicesAvailable.Clear();
            foreach (var mmDevice in endpoints)
            {
                // Since the enumeration includes every state, this leaves only active endpoints.
                if (mmDevice?.State is DeviceState.Disabled or DeviceState.NotPresent or DeviceState.Unplugged)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(mmDevice?.DeviceFriendlyName))
                {
                    continue;
                }

                var isActive = defaultDeviceId.GetHashCode() == mmDevice.ID.GetHashCode();
                var device = new AudioDevice(mmDevice, isActive);
                _devicesAvailable.Add(device);
                _logger.LogInformation("{0} | {1} - {2}- {3}", mmDevice.FriendlyName, mmDevice.DeviceFriendlyName, mmDevice.State, mmDevice.ID);
                _logger.LogInformation("VendorId: '{0}' ProductId: {1}", device.VendorId, device.ProductId);
            }

            // Not forced, so the API is queried at most once per 30 minutes unless the timestamp
            // has been reset.
            UpdateDevicesInformation();

            // The active device is sent first; when none is active that message is skipped, but
            // the list is still sent.
            SendAudioDeviceMessage(_devicesAvailable.FirstOrDefault(d => d.IsActive));
            SendAvailableAudioDeviceMessage(_devicesAvailable);
        }
        catch (Exception ex)
        {
            // Errors are logged and tracked with the client version and are not rethrown, so
            // StartAsync and the notification callbacks keep running.
            _logger.LogError(ex, "ERRO: " + ex.Message);
            _telemetryClient.TrackException(ex, new Dictionary<string, string>() { { "ProctoringVersion", _socketMessageChannel.Version } });
        }
    }

    private void UpdateDevicesInformation(bool forceUpdate = false)
    {
        // For example, after an update at 10:00 UTC a call at 10:20 returns here, because 10:30 is
        // later, and a call at 10:31 goes on.
        if (!forceUpdate && _lastDeviceListUpdated.AddMinutes(30) > DateTime.UtcNow)
        {
            return;
        }

        lock (_devicesAvailable)
        using (_telemetryClient.StartOperation<RequestTelemetry>("UpdateDevicesInformation"))
        {
            // The user id is set on the shared client context, so it also applies to later
            // telemetry from this client.
            _telemetryClient.Context.User.Id = _socketMessageChannel.UserData.Id.ToString();
            try
            {
                var response = _apiService.GetDevicesByPidAndVid(_devicesAvailable);

                // Approved entries are added to the allowed map; the others are moved from allowed
                // to blocked.
                foreach (var device in response)
                {
                    // Lowercased, as the constructor keys the allowed map.
                    var key = device.VendorId.ToLower() + device.DeviceId.ToLower();
                    if (device.Approved)
                    {
                        MappedAudioDevices.Allowed.TryAdd(key, device.Brand + " - " + device.Model);
                    }
                    else
                    {
                        MappedAudioDevices.Allowed.Remove(key);
                        MappedAudioDevices.Blocked.TryAdd(key, device.Brand + " - " + device.Model);
                    }
                }

                // Authorization is recomputed only after both maps reflect the API answer.
                _devicesAvailable.ForEach(d => { d.IsAuthorized = d.ValidateDevice(); });
                // The timestamp is set only when the query succeeds, so after a failure the next
                // call tries again.
                _lastDeviceListUpdated = DateTime.UtcNow;

                // Without a logged-in user (id 0), unknown devices are not reported.
                if (_socketMessageChannel.UserData.Id == 0)
                {
                    return;
                }

                // An Id of 0 marks an entry the API has no record of; brand and model come from
                // the local device with the same vendor and product id, or an empty string when
                // there is none.
                var unknownDevices = response
                    .Where(d => d.Id == 0)
                    .Select(device => new AudioDeviceCreateRequest()
                    {
                        Approved = false,
                        DeviceId = device.DeviceId,
                        VendorId = device.VendorId,
                        Brand = _devicesAvailable.FirstOrDefault(d => d.VendorId == device.VendorId && d.ProductId == device.DeviceId)?.Name ?? "",
                        Model = _devicesAvailable.FirstOrDefault(d => d.VendorId == device.VendorId && d.ProductId == device.DeviceId)?.ShortName ?? "",
                        UserId = _socketMessageChannel.UserData.Id,
                        MachineIdentification = MachineInfo.GetMachineIdentification(),
                    })
                    .ToList();

                if (!unknownDevices.Any())
                {   
                    return;
                }

                foreach (var unknownDevice in unknownDevices)
                {
                    // One telemetry event is sent per unknown device before the batch is sent to
                    // the API.
                    _telemetryClient.TrackEvent("unknownDevices",
                                                new Dictionary<string, string>() {
                                                    { "VendorId",unknownDevice.VendorId },
                                                    { "DeviceId",unknownDevice.DeviceId },
                                                    { "UserId",unknownDevice.UserId.ToString()},
                                                    { "MachineIdentification",MachineInfo.GetMachineIdentification()},
                                                    { "ProctoringVersion",_socketMessageChannel.Version}
                                                }
                                               );
                }

                _apiService.AddUnknownDevices(unknownDevices);

                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                _telemetryClient.TrackException(ex, new Dictionary<string, string>() { { "ProctoringVersion", _socketMessageChannel.Version } });
                return;
            }
        }
    }

    private void SendAudioDeviceMessage(AudioDevice? currentDevice)
    {
        if (currentDevice == null)
        {
            // This is null when no endpoint matched the default id.
            return;
        }

        var message = new SocketMessage<AudioDevice>(MessageType.DeviceStatus, currentDevice);
        _socketMessageChannel.AddMessageAsync(message.ToJson()).GetAwaiter();
    }

    private void SendAvailableAudioDeviceMessage(List<AudioDevice>? currentDevices)
    {
        if (currentDevices == null)
        {
            return;
        }

        var message = new SocketMessage<List<AudioDevice>>(MessageType.AvailableDevices, currentDevices);
        _socketMessageChannel.AddMessageAsync(message.ToJson()).GetAwaiter();
        // Devices is assigned after the message has been queued.
        _socketMessageChannel.Devices = currentDevices;
    }
}
