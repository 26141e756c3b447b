using System.Net;
using System.Net.Sockets;
using MelleVo.Proctoring.ApiServices;
using MelleVo.Proctoring.ApiServices.Model;
using MelleVo.Proctoring.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MelleVo.Proctoring.Tests;

public class ApiServiceClientTests
{
    private static ApiServiceClient Client(string host)
    {
        Environment.SetEnvironmentVariable("PROCTORING_API_HOST", host);
        Environment.SetEnvironmentVariable("PROCTORING_LOGIN_HOST", host);
        return new ApiServiceClient(NullLogger<ApiServiceClient>.Instance);
    }

    private static ApiData Data(WebApplication api) => api.Services.GetRequiredService<ApiData>();

    [Fact]
    public async Task GetAllowedDevices_LogsInOnceAndGivesTheApprovedDevices()
    {
        await using var api = await ProgramRun.StartApi();
        var client = Client(api.Urls.First());

        var allowed = client.GetAllowedDevices();
        client.GetAllowedDevices();

        Assert.Equal(new[] { "046d0a44", "054c0c7f", "13950025" }, allowed.Select(d => d.VendorId + d.DeviceId));
        Assert.Single(Data(api).Tokens);
    }

    [Fact]
    public async Task GetDevicesByPidAndVid_GivesARecordOrIdZeroForEachDeviceWithBothIds()
    {
        await using var api = await ProgramRun.StartApi();

        var devices = Client(api.Urls.First()).GetDevicesByPidAndVid(new[]
        {
            new AudioDevice { VendorId = "0b0e", ProductId = "0420" },
            new AudioDevice { VendorId = "0d8c", ProductId = "0014" },
            new AudioDevice { VendorId = "", ProductId = "0001" },
        });

        Assert.Equal(new[] { (4, "0b0e", "0420", false), (0, "0d8c", "0014", false) }, devices.Select(d => (d.Id, d.VendorId, d.DeviceId, d.Approved)));
    }

    [Fact]
    public async Task PostsAndProcessList_ReachTheApi()
    {
        await using var api = await ProgramRun.StartApi();
        var client = Client(api.Urls.First());

        client.AddUnknownDevices(new[] { new AudioDeviceCreateRequest { VendorId = "0d8c", DeviceId = "0014", UserId = 5, MachineIdentification = "m" } });
        await client.AddSuspiciousProcess(new SuspiciousProcess { Name = "obs", Hash = "00" });

        Assert.Equal(("0d8c", 5, false), (Data(api).Devices[^1].VendorId, Data(api).Devices[^1].UserId, Data(api).Devices[^1].Approved));
        Assert.Equal("obs", Data(api).SuspiciousProcesses.Single().GetProperty("Name").GetString());
        Assert.Equal("Exam Cheat Helper", client.GetUnallowedProcesses().Single(p => p.ProcessName == "ExamCheat").SoftwareName);
    }

    [Fact]
    public async Task Token_IsReusedUntilItExpiresThenFetchedAgain()
    {
        await using var api = await ProgramRun.StartApi("--TokenExpiresIn=1");
        var client = Client(api.Urls.First());

        client.GetUnallowedProcesses();
        client.GetUnallowedProcesses();
        Assert.Single(Data(api).Tokens);
        await Task.Delay(1500);

        Assert.NotNull(client.GetUnallowedProcesses());
        Assert.Equal(2, Data(api).Tokens.Count);
    }

    [Fact]
    public async Task FailedLogin_GivesNullAndTheNextCallLogsInAgain()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var host = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var client = Client(host);

        Assert.Null(client.GetUnallowedProcesses());
        // A failed login leaves no token behind, so the next call has to log in again.
        Assert.Null(client.AccessToken);

        await using var api = await ProgramRun.StartApi($"--urls={host}");
        Assert.NotNull(client.GetUnallowedProcesses());
    }
}
