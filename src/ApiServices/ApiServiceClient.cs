/*
 * Wraps the central service's REST API. Every call builds a fresh RestClient, attaches a Bearer
 * token and an API key header, and sends the request. The token comes from the AccessToken
 * property, which logs in with OAuth client credentials on first use. It logs in again once
 * ExpiresIn seconds have passed since the last successful login. Typed calls return the
 * deserialized body or null on failure, while untyped calls log a warning and return the raw
 * response.
 */
using Microsoft.Extensions.Logging;
using MelleVo.Proctoring.ApiServices.Model;
using MelleVo.Proctoring.Models;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelleVo.Proctoring.ApiServices
{
    /// <summary>
    /// Represents the API service client that connects to the MelleVo API
    /// </summary>
    public class ApiServiceClient : IApiServiceClient
    {
        /// <summary>
        /// Cached token; it stays null until a login succeeds. A failed refresh sets it back to
        /// null, so the next access tries to log in again.
        /// </summary>
        AccessTokenResponse _accessToken;
        private readonly ILogger<ApiServiceClient> _logger;

        private readonly string ApiHost = Environment.GetEnvironmentVariable("PROCTORING_API_HOST") ?? "https://api.exam-service.example";
        private readonly string LoginHost = Environment.GetEnvironmentVariable("PROCTORING_LOGIN_HOST") ?? "https://login.exam-service.example";
        private const string LoginClientSecret = "<client-secret>";

        /// <summary>
        /// UTC time of the last successful login. It is read only while a token is cached, so its
        /// MinValue start never enters the expiry check.
        /// </summary>
        private DateTime _lastTokenRefresh = DateTime.MinValue;

        /// <summary>
        /// Safely gets an access token for communicating with MelleVo API (if needed)
        /// </summary>
        public AccessTokenResponse AccessToken
        {
            get
            {
                if (_accessToken != null)
                {
                    int expireTime = _accessToken.ExpiresIn;

                    // Example: a token fetched at time t with ExpiresIn 300 is reused until t plus
                    // 300 seconds, and the next access after that logs in again. An ExpiresIn of 0
                    // forces a login on every access.
                    if (_lastTokenRefresh.AddSeconds(expireTime) < DateTime.UtcNow)
                        _accessToken = GetAccessToken();

                    return _accessToken;
                }

                _accessToken = GetAccessToken();
                return _accessToken;
            }
        }

        /// <summary>
        /// Represents the API service client that connects to MelleVo API
        /// </summary>
        public ApiServiceClient(ILogger<ApiServiceClient> logger)
        {
            _logger = logger;

        }
        /// <summary>
        /// Gets a list of audio devices that are allowed to be used
        /// </summary>
        /// <returns></returns>
        public List<AudioDeviceResponse> GetAllowedDevices()
        {
            var request = new RestRequest("/v1/devices?allowed=true");

            return Execute<List<AudioDeviceResponse>>(request);

        }

        /// <summary>
        /// Gets a list audio devices by desired PID/VIDs
        /// </summary>
        /// <param name="devices"></param>
        /// <returns></returns>
        public List<AudioDeviceResponse> GetDevicesByPidAndVid(IEnumerable<AudioDevice> devices)
        {
            var request = new RestRequest("/v1/devices");

            // Devices missing either id are skipped; if none remain, the request goes out with no
            // deviceIds parameter at all.
            var deviceIds = devices
                .Where(d =>
                    !string.IsNullOrWhiteSpace(d.VendorId)
                    && !string.IsNullOrWhiteSpace(d.ProductId)
                );

            foreach (var device in deviceIds)
            {
                // Each device adds its own repeated deviceIds parameter: the vendor id followed
                // directly by the product id. For example, VendorId "abcd" and ProductId "1234"
                // give deviceIds=abcd1234.
                request.AddQueryParameter("deviceIds", device.VendorId + device.ProductId);
            }

            return Execute<List<AudioDeviceResponse>>(request);
        }
      
        /// <summary>
        /// Records unknown device to database for admin approval
        /// </summary>
        /// <returns></returns>
        public void AddUnknownDevices(IEnumerable<AudioDeviceCreateRequest> devices)
        {
            var request = new RestRequest("/v1/devices", Method.POST);
            // The whole collection is sent as one JSON array in the body.
            request.AddJsonBody(devices);
            Execute(request);
        }

        /// <summary>
        /// Gets list of unallowed application processes 
        /// </summary>
        /// <returns></returns>
        public List<ProcessResponse> GetUnallowedProcesses()
        {
            var request = new RestRequest("v1/unallowed-processes");
            return Execute<List<ProcessResponse>>(request);
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. Exceptions from the POST are
        /// caught and logged with the process name, so the returned task never faults.
        /// </summary>
        public Task AddSuspiciousProcess(SuspiciousProcess process)
        {

            try
            {
                var request = new RestRequest("/v1/suspicious-processes", Method.POST);
                request.AddJsonBody(process);
                Execute(request);

                _logger.LogInformation("API_SUSP_OK_" + process.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "API_SUSP_" + process.Name);
            }
            
     
            return Task.CompletedTask;
        }

        /// <summary>
        /// Typed request path. A failure is not logged here and yields default, which is null for
        /// the list results, so callers get null rather than an empty list.
        /// </summary>
        private T Execute<T>(IRestRequest request)
        {
            var client = new RestClient(ApiHost);
            client.UseNewtonsoftJson();
            // Redirects are not followed, so a 3xx reply counts as unsuccessful and takes the
            // failure branch.
            client.FollowRedirects = false;
            client.UserAgent = "ProctoringRuntime";

            // Reading the property may trigger a login. If that login fails, the token is null and
            // the header is just "Bearer " with nothing after it.
            var accessToken = AccessToken?.AccessToken;
            request.AddHeader("Authorization", "Bearer " + accessToken);
            request.AddHeader("X-Authorization", "<api-key>");

            var result = client.Execute<T>(request);

            if (!result.IsSuccessful)
            {
                return default;
            }

            return result.Data;
        }

        /// <summary>
        /// Untyped path used for the POST calls. A non-success status is logged as a warning with
        /// the host, status code and description, and the response is returned either way.
        /// </summary>
        private IRestResponse Execute(IRestRequest request)
        {
            var client = new RestClient(ApiHost);
            client.UseNewtonsoftJson();
            client.FollowRedirects = false;
            client.UserAgent = "ProctoringRuntime";

            var accessToken = AccessToken?.AccessToken;
            request.AddHeader("Authorization", "Bearer " + accessToken);
            request.AddHeader("X-Authorization", "<api-key>");
            
            var result = client.Execute(request);
            if (!result.IsSuccessful)
            {
                _logger.LogWarning($"{ApiHost} | {result.StatusCode} | {result.StatusDescription}");
            }

            return result;
        }

        /// <summary>
        /// Client-credentials login sent as form-encoded fields. On success it stamps
        /// _lastTokenRefresh and returns the body; otherwise it returns null and leaves the stamp
        /// unchanged.
        /// </summary>
        private AccessTokenResponse GetAccessToken()
        {
            var client = new RestClient(LoginHost);
            var request = new RestRequest("auth/realms/mellevo/protocol/openid-connect/token", Method.POST);
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("grant_type", "client_credentials");
            request.AddParameter("client_id", "<client-id>");
            request.AddParameter("client_secret", LoginClientSecret);

            var result = client.Execute<AccessTokenResponse>(request);
            if (result.IsSuccessful)
            {
                // The stamp is taken after the reply arrives, so expiry is counted from receipt
                // rather than from when the server issued the token.
                _lastTokenRefresh = DateTime.UtcNow;
                return result.Data;
            }

            return null;
        }
    }
}
