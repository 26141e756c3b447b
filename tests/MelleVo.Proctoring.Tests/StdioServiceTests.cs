/*
 * Each test drives the running program only through its standard input and output: startup
 * messages, requests that get one reply each, lines it cannot handle, the audio service restart,
 * and the host stopping at end of input. The last test checks the message envelope alone, without
 * starting the program.
 */
using System.ServiceProcess;
using MelleVo.Proctoring.Extensions;
using MelleVo.Proctoring.Models;
using Xunit;

namespace MelleVo.Proctoring.Tests;

public class StdioServiceTests
{
    [Fact]
    public async Task Start_SendsConnectedPathAndVersion()
    {
        await using var run = await ProgramRun.Start();

        await run.Next("connected");
        Assert.Equal(AppContext.BaseDirectory, (await run.Next("current-path")).GetString());
        Assert.False(string.IsNullOrEmpty((await run.Next("current-version")).GetString()));
    }

    [Fact]
    public async Task RequestAvailableDevices_AnswersWithTheDevicesList()
    {
        await using var run = await ProgramRun.Start();
        // The program sends the device list once on start, so reading it first makes the next list
        // the answer to the request.
        await run.Next("available-devices");

        run.Send("request-available-devices");

        Assert.Equal(4, (await run.Next("available-devices")).GetArrayLength());
    }

    [Fact]
    public async Task UnknownTypeAndMalformedLine_EachAnsweredOnceWithTheLine()
    {
        await using var run = await ProgramRun.Start();

        run.SendLine("not json");
        run.SendLine("""{"type":"app.message","data":{"type":"no-such-type"}}""");
        run.Send("request-available-devices");

        Assert.Equal("not json", (await run.Next("unknown-message-received")).GetString());
        Assert.Contains("no-such-type", (await run.Next("unknown-message-received")).GetString());
        // NextMessage skips nothing, so finding the device list right after the two errors shows
        // neither bad line was answered twice.
        Assert.Equal("available-devices", (await run.NextMessage()).GetProperty("type").GetString());
    }

    [Fact]
    public async Task RestartAudioServiceRequest_AnswersWithTheRestartResult()
    {
        await using var run = await ProgramRun.Start();
        // A restart status already arrives at startup, before any request is sent.
        Assert.True((await run.Next("restart-audio-service-status")).GetBoolean());

        run.Send("restart-audio-service-request");
        Assert.True((await run.Next("restart-audio-service-status")).GetBoolean());

        // Stopping a service that is already stopped fails, and so does the restart.
        var audioService = new ServiceController("Audiosrv");
        audioService.Stop();
        try
        {
            run.Send("restart-audio-service-request");
            Assert.False((await run.Next("restart-audio-service-status")).GetBoolean());
        }
        finally
        {
            // Runs even when the assertion fails, so the audio service is left running.
            audioService.Start();
        }
    }

    [Fact]
    public async Task EndOfStandardInput_StopsTheHost()
    {
        await using var run = await ProgramRun.Start();
        await run.Next("connected");

        Assert.True(await run.Close());
    }

    [Fact]
    public void ToJson_WritesTheEnvelopeThatTryParseAsJsonReads()
    {
        var json = new SocketMessage<UserData>("user-data", new UserData { Id = 7 }).ToJson();

        // Names are written in lower camel case, with the outer type app.message around data
        // holding the message type and payload.
        Assert.Equal("""{"type":"app.message","data":{"type":"user-data","payload":{"id":7}}}""", json);
        Assert.True(json.TryParseAsJson<SocketMessage<UserData>>(out var message));
        Assert.Equal(7, message.Data.Payload.Id);
    }
}
