/*
 * Stand-in for the central proctoring API and its login server, which can't be had here. It keeps
 * its state in memory, seeded from data.json, issues client-credentials tokens, answers the /v1
 * calls that ApiServiceClient makes, and prints a line for each request and for what it stores.
 * Settings: --urls (default http://127.0.0.1:5080), DataFile, TokenExpiresIn (seconds, 300).
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

ApiStub.Build(args).Run();

/// <summary>Devices recorded for approval keep the user and machine that reported them.</summary>
public record Device(int Id, string Brand, string Model, string VendorId, string DeviceId, bool Approved, int UserId = 0, string? MachineIdentification = null);

public record UnallowedProcess(int Id, string ProcessName, string SoftwareName);

public class ApiData
{
    public List<Device> Devices { get; set; } = new();
    public List<UnallowedProcess> UnallowedProcesses { get; set; } = new();
    public List<JsonElement> SuspiciousProcesses { get; } = new();
    public ConcurrentDictionary<string, DateTime> Tokens { get; } = new();
}

public static class ApiStub
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        builder.Logging.ClearProviders();
        var dataFile = builder.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
        var data = JsonSerializer.Deserialize<ApiData>(File.ReadAllText(dataFile), JsonSerializerOptions.Web)!;
        var expiresIn = builder.Configuration.GetValue("TokenExpiresIn", 300);
        builder.Services.AddSingleton(data);
        var app = builder.Build();
        Action<string> print = Console.WriteLine;

        app.Use(async (context, next) =>
        {
            await next();
            print($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
        });

        app.MapPost("/auth/realms/mellevo/protocol/openid-connect/token", (HttpRequest request) =>
        {
            if (request.Form["grant_type"] != "client_credentials")
            {
                return Results.BadRequest(new { error = "unsupported_grant_type" });
            }

            // Any caller gets a token because only grant_type is read and no client id or secret
            // is checked. An OAuth 2.0 token endpoint, by contrast, must authenticate a
            // confidential client for the client_credentials grant.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            data.Tokens[token] = DateTime.UtcNow.AddSeconds(expiresIn);
            return Results.Json(new { access_token = token, expires_in = expiresIn, token_type = "Bearer" });
        }).DisableAntiforgery();

        var v1 = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
        {
            var headers = context.HttpContext.Request.Headers;
            var token = headers.Authorization.ToString().Replace("Bearer ", "");
            var signedIn = data.Tokens.TryGetValue(token, out var expires) && expires > DateTime.UtcNow;
            return signedIn && !string.IsNullOrEmpty(headers["X-Authorization"]) ? await next(context) : Results.Unauthorized();
        });

        v1.MapGet("/devices", (bool? allowed, string[]? deviceIds) =>
        {
            lock (data)
            {
                if (allowed == true)
                {
                    return data.Devices.Where(d => d.Approved).ToList();
                }

                return (deviceIds ?? []).Select(id =>
                        data.Devices.FirstOrDefault(d => string.Equals(d.VendorId + d.DeviceId, id, StringComparison.OrdinalIgnoreCase))
                        ?? new Device(0, "", "", id[..Math.Min(4, id.Length)], id[Math.Min(4, id.Length)..], false))
                    .ToList();
            }
        });

        v1.MapPost("/devices", (List<Device> devices) =>
        {
            lock (data)
            {
                foreach (var device in devices)
                {
                    var stored = device with { Id = data.Devices.Max(d => (int?)d.Id) + 1 ?? 1, Approved = false };
                    data.Devices.Add(stored);
                    print($"stored {stored}");
                }
            }

            return Results.Created();
        });

        v1.MapGet("/unallowed-processes", () => data.UnallowedProcesses);

        v1.MapPost("/suspicious-processes", (JsonElement process) =>
        {
            lock (data)
            {
                data.SuspiciousProcesses.Add(process);
            }

            print($"stored suspicious process {process}");
            return Results.Created();
        });

        return app;
    }
}
