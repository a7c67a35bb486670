/*
 * Creates and caches Flurl clients keyed by the full URL. HTTPS clients are built on named
 * HttpClient instances from IHttpClientFactory, and other schemes use Flurl's default client.
 * Configure sets the base URL, camel-case Newtonsoft JSON, and request and response logging at
 * Debug level. Request logging masks the Authorization header and the private field values in
 * scan-profile submit bodies. If masking fails, it logs an error and logs the body as sent.
 */
using Core.Controllers.DTOs;
using Flurl;
using Flurl.Http;
using Flurl.Http.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using IHttpClientFactory = System.Net.Http.IHttpClientFactory;

namespace Core.Common
{
    public class PackageFlurlClientFactory : FlurlClientFactoryBase
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<PackageFlurlClientFactory> _logger;
        private const string Mask = "---MASKED---";

        public PackageFlurlClientFactory(IHttpClientFactory httpClientFactory, ILogger<PackageFlurlClientFactory> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// The URL with its path and query is the key, so each distinct URL gets its own cached
        /// client.
        /// </summary>
        protected override string GetCacheKey(Url url)
        {
            return url;
        }

        protected override IFlurlClient Create(Url url)
        {
            IFlurlClient flurlClient;
            if (url.ToUri().Scheme == Uri.UriSchemeHttps)
                flurlClient = new FlurlClient(_httpClientFactory.CreateClient(GetClientName(url)));
            else
                flurlClient = base.Create(url);
            return Configure(flurlClient, url);
        }

        protected virtual IFlurlClient Configure(IFlurlClient flurlClient, Url url)
        {
            flurlClient.BaseUrl = url;
            flurlClient.Settings.BeforeCall = call =>
            {
                // Returning early when Debug is off avoids the cost of masking and header
                // iteration.
                if (!_logger.IsEnabled(LogLevel.Debug))
                    return;
                var request = MaskRequestPrivateFields(call.Request.RequestUri?.LocalPath, call.RequestBody);
                _logger.LogDebug($"Request - Method: {call.Request.Method}, RequestUri: {call.Request.RequestUri}, Data: {request}");
                // The Authorization value is replaced by the mask; other headers with several
                // values are joined with commas.
                foreach (var requestHeader in call.Request.Headers)
                    _logger.LogDebug("H: " + requestHeader.Key + " - " + (string.Equals(requestHeader.Key, "Authorization", StringComparison.OrdinalIgnoreCase) ? Mask : string.Join(",", requestHeader.Value)));
            };
            flurlClient.Settings.AfterCall = async call =>
            {
                // A call with no response, such as a failed connection, logs nothing here.
                if (!_logger.IsEnabled(LogLevel.Debug) || call.Response == null)
                    return;
                const int maxResponseContentLog = 4096;
                // A body whose declared Content-Length exceeds 4096 bytes is not read, so 5000
                // logs "Content Too Long". Without that header the body is read whatever its size.
                string data = call.Response.Content.Headers.ContentLength > maxResponseContentLog ? "Content Too Long" : await call.Response.Content.ReadAsStringAsync();
                _logger.LogDebug($"Response - RequestUri: {call.Request.RequestUri.PathAndQuery}, StatusCode: {(int?) call.HttpStatus}, Time: {call.Duration?.TotalMilliseconds}ms, ReasonPhrase: '{call.Response.ReasonPhrase}', Version: {call.Response.Version}, Content: {call.Response.Content}, Data: {data}");
            };
            // Serialized property names are camel-cased, so PropertyName becomes propertyName.
            flurlClient.Settings.JsonSerializer = new NewtonsoftJsonSerializer(new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            return flurlClient;
        }

        /// <summary>
        /// Override this to give different URLs different named HttpClient configurations.
        /// </summary>
        protected virtual string GetClientName(Url url)
        {
            return "Default";
        }

        private string MaskRequestPrivateFields(string requestPath, string requestBody)
        {
            // Empty paths or bodies, and paths that aren't scan-profile submits, return the body
            // unchanged.
            if (string.IsNullOrEmpty(requestPath) || string.IsNullOrEmpty(requestBody))
            {
                return requestBody;
            }

            // The match ignores case and is not anchored, so "/api/v3/scanProfiles/12/submit"
            // matches, and so does any longer path that contains it.
            if (UrlMatch("/api/v3/scanProfiles/(\\d+)/submit", requestPath))
            {
                requestBody = MaskScanProfileSubmitPrivateFields(requestBody);
            }

            return requestBody;
        }

        private string MaskScanProfileSubmitPrivateFields(string requestBody)
        {
            try
            {
                // The logged text is the DTO serialized again, not the original request text.
                var deserialized = JsonConvert.DeserializeObject<ScanSubmitDto>(requestBody);

                MaskScanProfilePrivateFields(deserialized?.Profile);

                return JsonConvert.SerializeObject(deserialized);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error when masking scan profile submission private fields");
                return requestBody;
            }
        }

        private static void MaskScanProfilePrivateFields(ScanProfileDto scanProfile)
        {
            if (scanProfile == null)
                return;

            // Each id listed in Privates has its entry in Fields overwritten with the mask.
            foreach (var privateId in scanProfile.Privates)
            {
                scanProfile.Fields[privateId] = Mask;
            }
        }

        private static bool UrlMatch(string url, string requestPath)
        {
            // The url argument is treated as a regular expression pattern and compiled on every
            // call.
            var regex = new Regex(url, RegexOptions.IgnoreCase);
            return regex.Match(requestPath).Success;
        }
    }
}
