using System.Text.Json;
using System.Text.Json.Nodes;
using MelleVo.Proctoring.AudioDeviceMonitoring;
using MelleVo.Proctoring.Models;
using MelleVo.Proctoring.SystemHandlers;
using NAudio.CoreAudioApi;
using Xunit;

namespace MelleVo.Proctoring.Tests;

public class AudioDeviceServiceTests
{
    /// <summary>
    /// These are the ids of two endpoints in the endpoints file, and Headset is the file's default,
    /// as the default-change test shows by replacing it.
    /// </summary>
    private const string Headset = "{0.0.0.00000000}.{6f1a2b01-0000-4000-8000-000000000001}";
    private const string Bluetooth = "{0.0.0.00000000}.{6f1a2b01-0000-4000-8000-000000000004}";

    [Fact]
    public async Task Start_SendsRestartStatusDefaultDeviceAndAuthorizedList()
    {
        // A sixth endpoint, active but nameless.
        await using var run = await ProgramRun.Start(file => file.Replace("\"endpoints\": [", """
            "endpoints": [{ "id": "nameless", "state": "Active", "properties": { "{b3f8fa53-0004-438e-9003-51a46e139bfc},2": "{1}.USB\\VID_1111&PID_2222" } },
            """));

        Assert.True((await run.Next("restart-audio-service-status")).GetBoolean());
        var current = await run.Next("device-status");
        Assert.Equal(Headset, current.GetProperty("id").GetString());
        Assert.True(current.GetProperty("isAuthorized").GetBoolean());
        // Keys join the two ids as MappedAudioDevices keys them, for example "046d" and "0a44"
        // give "046d0a44".
        var devices = (await run.Next("available-devices")).EnumerateArray()
            .ToDictionary(d => d.GetProperty("vendorId").GetString() + d.GetProperty("productId").GetString(), d => d.GetProperty("isAuthorized").GetBoolean());
        // Allowed: the USB and the Bluetooth headset; Blocked and unknown: not; the unplugged and
        // the nameless one: left out.
        Assert.Equal(new Dictionary<string, bool> { ["046d0a44"] = true, ["0b0e0420"] = false, ["0d8c0014"] = false, ["054c0c7f"] = true }, devices);
    }

    [Fact]
    public async Task DefaultDeviceChanged_SendsTheNewPair()
    {
        await using var run = await ProgramRun.Start();
        await run.Next("available-devices");

        run.WriteEndpoints(file => file.Replace($"\"default\": \"{Headset}\"", $"\"default\": \"{Bluetooth}\""));

        Assert.Equal(Bluetooth, (await run.Next("device-status")).GetProperty("id").GetString());
        // The list is sent again after the switch and again holds four of the file's five
        // endpoints.
        Assert.Equal(4, (await run.Next("available-devices")).GetArrayLength());
    }

    [Fact]
    public async Task UserData_ReportsUnknownDevicesWithUserAndMachine()
    {
        // The API approves nothing, and only the unknown USB adapter is plugged in.
        var noneApproved = Path.GetTempFileName();
        File.WriteAllText(noneApproved, File.ReadAllText("data.json").Replace("\"approved\": true", "\"approved\": false"));
        await using var run = await ProgramRun.Start(file =>
        {
            var json = JsonNode.Parse(file)!;
            // The third endpoint is the 0d8c:0014 adapter, going by the order the last test
            // asserts. It becomes the only endpoint and the default.
            var adapter = json["endpoints"]![2]!.DeepClone();
            json["endpoints"] = new JsonArray(adapter);
            json["default"] = adapter["id"]!.GetValue<string>();
            return json.ToJsonString();
        }, null, "--DataFile=" + noneApproved);
        await run.Next("available-devices");

        run.Send("user-data", new { id = 42 });

        // The device sent after user-data must carry the id 42 from that message and this
        // machine's identification.
        var stored = await StoredDevice(run, "0d8c");
        Assert.Equal(("0014", 42, MachineInfo.GetMachineIdentification()), (stored.DeviceId, stored.UserId, stored.MachineIdentification));
        // The next check finds it recorded but not approved, and blocks it.
        run.Send("user-data", new { id = 42 });
        await WaitFor(() => MappedAudioDevices.Blocked.ContainsKey("0d8c0014"));
    }

    [Fact]
    public async Task UserData_BlocksAnAllowedDeviceTheApiNamesInUpperCase()
    {
        await using var run = await ProgramRun.Start();
        await run.Next("available-devices");
        // The API now answers for the Sony headset, allowed from the start, in upper case and not
        // approved.
        run.Data.Devices[1] = run.Data.Devices[1] with { VendorId = "054C", DeviceId = "0C7F", Approved = false };
        try
        {
            run.Send("user-data", new { id = 0 });
            run.Send("request-available-devices");
            var sony = (await run.Next("available-devices")).EnumerateArray().Single(d => d.GetProperty("vendorId").GetString() == "054c");
            Assert.False(sony.GetProperty("isAuthorized").GetBoolean());
        }
        finally
        {
            // MappedAudioDevices is static and outlives this run, so the Sony headset is put back
            // as allowed for the tests that follow.
            MappedAudioDevices.Allowed["054c0c7f"] = "Sony WH-CH700N";
            MappedAudioDevices.Blocked.Remove("054c0c7f");
        }
    }

    [Fact]
    public async Task DeviceAdded_MakesTheNextRebuildAskTheApi()
    {
        await using var run = await ProgramRun.Start();
        await run.Next("available-devices");
        run.Send("user-data", new { id = 7 });
        await StoredDevice(run, "0d8c");

        // A new headset is plugged in and becomes the default: within 30 minutes of the last check
        // only the reset timer makes the rebuild ask the API about it.
        run.WriteEndpoints(file =>
        {
            var json = JsonDocument.Parse(file).RootElement;
            // The copy of the first endpoint gets an id ending in 09 and the Plug and Play id of
            // vendor 2F1A and product 0001.
            var added = json.GetProperty("endpoints")[0].GetRawText().Replace("000000000001", "000000000009").Replace("VID_046D&PID_0A44", "VID_2F1A&PID_0001");
            // Headset.Replace("01}", "09}") turns the id ending "000000000001}" into
            // "000000000009}", the new endpoint, which becomes the default.
            return file.Replace("\"endpoints\": [", $"\"endpoints\": [{added},")
                .Replace($"\"default\": \"{Headset}\"", $"\"default\": \"{Headset.Replace("01}", "09}")}\"");
        });

        // The vendor id arrives in lower case because GetVendorAndProductId lowers the "2F1A" in
        // the Plug and Play id.
        Assert.Equal("2f1a", (await run.Next("device-status")).GetProperty("vendorId").GetString());
        Assert.Equal("0001", (await StoredDevice(run, "2f1a")).DeviceId);
    }

    [Fact]
    public void AudioDevice_ReadsIdsAndBusFromThePlugAndPlayId()
    {
        Environment.SetEnvironmentVariable("AUDIO_ENDPOINTS_FILE", Path.GetFullPath("endpoints.json"));
        // DeviceState.All is 15 and matches every state flag, so every endpoint in the file with a
        // state comes back, the unplugged one included.
        var devices = new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.All)
            .Select(d => new AudioDevice(d)).ToList();

        Assert.Equal(
            new[] { ("046d", "0a44", "USB"), ("0b0e", "0420", "USB"), ("0d8c", "0014", "USB"), ("054c", "0c7f", "Bluetooth"), ("", "", "HDAUDIO") },
            devices.Select(d => (d.VendorId, d.ProductId, d.DeviceType)));
        Assert.Equal("Headset Earphone (Logitech USB Headset H390) (046d:0a44)", devices[0].DeviceWebName);
        Assert.Equal("Headphones (WH-CH700N Stereo) (Bluetooth)", devices[3].DeviceWebName);
        // The HDAUDIO endpoint has neither a vendor id nor a product id, and is not authorized.
        Assert.False(devices[4].IsAuthorized);
    }

    private static async Task<Device> StoredDevice(ProgramRun run, string vendorId)
    {
        Device? found = null;
        await WaitFor(() => (found = run.Data.Devices.ToList().FirstOrDefault(d => d.VendorId == vendorId && d.UserId != 0)) != null);
        return found!;
    }

    public static async Task WaitFor(Func<bool> condition)
    {
        // The condition is polled at most 150 times, 100 ms apart, about 15 seconds in all. The
        // final assert fails the test if the condition never came true.
        for (var i = 0; i < 150 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(condition());
    }
}
