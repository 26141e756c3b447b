/*
 * Starts the service: Main sets up a Serilog file logger, CreateHostBuilder registers telemetry,
 * the shared singletons and three hosted services, and Run blocks until the host shuts down. An
 * exception escaping the host is logged as fatal, and the finally block flushes the log in every
 * case.
 */
using Microsoft.ApplicationInsights.Extensibility;
using MelleVo.Proctoring.ApiServices;
using MelleVo.Proctoring.HostedServices;
using MelleVo.Proctoring.Models;
using Serilog;

namespace MelleVo.Proctoring;

public class Program
{
    public static Task Main(string[] args)
    {
        try
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The file name takes the UTC date once, at startup, so a run that lasts past UTC
            // midnight keeps writing to its first day's file.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File($@"{dir}\Proctoring\logs\proctoring-logs-{DateTime.UtcNow:yyyy-MM-dd}.txt")
                .CreateLogger();

            CreateHostBuilder(args).Build().Run();

        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Host terminated unexpectedly");
        }
        finally
        {
            Log.CloseAndFlush();
        }
        return Task.CompletedTask;
    }

    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
            .ConfigureLogging(config =>
            {
                // Clearing the default providers leaves the Serilog logger from Main as the only
                // log output.
                config.ClearProviders();
                config.AddSerilog();
            })
            .ConfigureServices((services) =>
            {
                services.AddApplicationInsightsTelemetryWorkerService("YOUR_INSTRUMENTATION_KEY");
                services.AddSingleton<ISocketMessageChannel, SocketMessageChannel>();
                services.AddSingleton<IApiServiceClient, ApiServiceClient>();
                services.AddHostedService<StdioService>();
                services.AddHostedService<ProctoringService>();
                services.AddHostedService<AudioDeviceService>();
            });
    }
}
