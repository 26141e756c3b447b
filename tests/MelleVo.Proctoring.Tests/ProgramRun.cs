/*
 * Runs the program in this process as Main does, through Program.CreateHostBuilder, with standard
 * input and output redirected to pipes, beside an API stand-in of its own and a copy of the
 * example endpoint file. Tests run one at a time: they share the console and the environment.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelleVo.Proctoring.Tests;

public sealed class ProgramRun : IAsyncDisposable
{
    public static readonly string[] LocalTelemetry =
    {
        "--ApplicationInsights:ConnectionString=InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=http://127.0.0.1:9/;LiveEndpoint=http://127.0.0.1:9/",
        "--ApplicationInsights:EnableAzureInstanceMetadataTelemetryModule=false",
    };

    private readonly TextWriter _consoleOut = Console.Out;
    private readonly StreamWriter _input;
    private readonly StreamReader _output;
    private readonly Task _run;

    public WebApplication Api { get; }
    public ApiData Data => Api.Services.GetRequiredService<ApiData>();
    public string EndpointFile { get; } = Path.GetTempFileName();

    private ProgramRun(WebApplication api, Func<string, string>? endpoints)
    {
        Api = api;
        File.WriteAllText(EndpointFile, (endpoints ?? (file => file))(File.ReadAllText("endpoints.json")));
        Environment.SetEnvironmentVariable("AUDIO_ENDPOINTS_FILE", EndpointFile);

        var stdin = new AnonymousPipeServerStream(PipeDirection.Out);
        var stdout = new AnonymousPipeServerStream(PipeDirection.In);
        _input = new StreamWriter(stdin) { AutoFlush = true };
        _output = new StreamReader(stdout);
        Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, stdin.ClientSafePipeHandle)));
        Console.SetOut(new StreamWriter(new AnonymousPipeClientStream(PipeDirection.Out, stdout.ClientSafePipeHandle)) { AutoFlush = true });
        _run = Program.CreateHostBuilder(LocalTelemetry).Build().RunAsync();
    }

    public static async Task<ProgramRun> Start(Func<string, string>? endpoints = null, string? apiHost = null, params string[] apiArgs)
    {
        var api = await StartApi(apiArgs);
        Environment.SetEnvironmentVariable("PROCTORING_API_HOST", apiHost ?? api.Urls.First());
        Environment.SetEnvironmentVariable("PROCTORING_LOGIN_HOST", apiHost ?? api.Urls.First());
        return new ProgramRun(api, endpoints);
    }

    public static async Task<WebApplication> StartApi(params string[] args)
    {
        var api = ApiStub.Build(["--urls=http://127.0.0.1:0", .. args]);
        await api.StartAsync();
        return api;
    }

    public void Send(string type, object? payload = null)
    {
        _input.WriteLine(JsonSerializer.Serialize(new { type = "app.message", data = new { type, payload } }));
    }

    public void SendLine(string line) => _input.WriteLine(line);

    /// <summary>
    /// The payload of the next message of this type; other messages are passed over.
    /// </summary>
    public async Task<JsonElement> Next(string type)
    {
        while (true)
        {
            var data = await NextMessage();
            if (data.GetProperty("type").GetString() == type)
            {
                return data.GetProperty("payload");
            }
        }
    }

    /// <summary>
    /// The data part of the next message; the API stand-in's own lines are passed over.
    /// </summary>
    public async Task<JsonElement> NextMessage()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        while (await _output.ReadLineAsync(timeout.Token) is { } line)
        {
            if (line.StartsWith('{'))
            {
                return JsonDocument.Parse(line).RootElement.GetProperty("data").Clone();
            }
        }

        throw new EndOfStreamException("standard output closed");
    }

    public void WriteEndpoints(Func<string, string> change)
    {
        var changed = EndpointFile + ".new";
        File.WriteAllText(changed, change(File.ReadAllText(EndpointFile)));
        File.Move(changed, EndpointFile, true);
    }

    /// <summary>Closes standard input, as the exam application does when it goes.</summary>
    public async Task<bool> Close()
    {
        _input.Close();
        return await Task.WhenAny(_run, Task.Delay(TimeSpan.FromSeconds(15))) == _run;
    }

    public async ValueTask DisposeAsync()
    {
        await Close();
        Console.SetOut(_consoleOut);
        await Api.DisposeAsync();
        File.Delete(EndpointFile);
    }
}
