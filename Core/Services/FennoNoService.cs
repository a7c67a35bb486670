/*
 * Wraps an HTTP API reached through Flurl, with calls for certificates, server config, terminal
 * hello and heartbeat, terminal registration, scan submission and job cancellation. Package must
 * be set before any request, because setting it creates the client the requests use and supplies
 * the client credentials. Each request attaches a bearer token from GetToken. GetToken caches an
 * AuthData and requests a new token with a client-credentials grant once the cached one is missing
 * or close to expiry.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Core.Controllers.DTOs;
using Core.Network.Model;
using Flurl;
using Flurl.Http;
using Flurl.Http.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Polly;

namespace Core;

public class FennoNoService
{
    private readonly IFlurlClientFactory _flurlClientFactory;
    private Database.Model.Package? _package;
    private IFlurlClient? _flurlClient;
    private readonly ILogger<FennoNoService> _logger;
    /// <summary>
    /// Token cache shared by every request of this instance; it stays null until the first GetToken
    /// call.
    /// </summary>
    private AuthData _authData;

    public FennoNoService(IFlurlClientFactory flurlClientFactory, ILogger<FennoNoService> logger)
    {
        _flurlClientFactory = flurlClientFactory;
        _logger = logger;
    }

    public Database.Model.Package Package
    {
        get => _package;
        set
        {
            _package = value;
            // Takes a client for the package URL from the factory and sets its BaseUrl, so the
            // path segments given to Request are appended to that URL.
            _flurlClient = _flurlClientFactory.Get(_package.FennoNoUrl);
            _flurlClient.BaseUrl = _package.FennoNoUrl;
        }
    }
    
    public async Task<string> GetServerCertificateAsync(CancellationToken ct = default)
    {
        // Times out after 5 seconds and returns the response body as raw text.
        return await _flurlClient!.Request("api","v3", "certificates", "server").WithTimeout(5).WithOAuthBearerToken(await GetToken(ct)).GetStringAsync(ct);
    }

    public async Task<string> GetServerCertificateAuthorityAsync(CancellationToken ct = default)
    {
        return await _flurlClient!.Request("api","v3", "certificates", "ca").WithTimeout(5).WithOAuthBearerToken(await GetToken(ct)).GetStringAsync(ct);
    }

    public async Task<ServerConfig> GetServerConfigAsync(CancellationToken ct = default)
    {
        return await _flurlClient!.Request("api","v3", "server", "config").WithTimeout(5).WithOAuthBearerToken(await GetToken(ct)).GetJsonAsync<ServerConfig>(ct);
    }

    public async Task CancelJobs(string terminalId, CancellationToken ct = default)
    {
        // The body is a JSON object with a single terminalId property.
        await _flurlClient!.Request("api","v3", "jobs", "release", "cancel").WithOAuthBearerToken(await GetToken(ct)).PostJsonAsync(new { terminalId }, cancellationToken: ct);
    }

    /// <summary>
    /// Returns the cached access token and requests a new one only when none is cached or IsValid
    /// rejects it. If the request fails, the error is logged and rethrown and the old AuthData is
    /// kept, so the next call tries again.
    /// </summary>
    public async Task<string> GetToken(CancellationToken ct)
    {
        if (_authData == null || !_authData.IsValid())
        {
            try
            {
                _authData = new AuthData
                {
                    Token = await _flurlClient.Request("api", "auth", "token")
                        .WithTimeout(3)
                        .PostJsonAsync(new AuthorizationInputDto
                        {
                            ClientId = _package!.ClientId,
                            Secret = _package!.Secret,
                            Scope = _package.Scope,
                            GrantType = "client_credentials"
                        }, ct)
                        .ReceiveJson<AuthorizationOutputDto>()
                };
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Can't get authentication token");
                throw;
            }
        }

        return _authData.Token.AccessToken;
    }

    public async Task<HelloResponse[]> HelloAsync(IEnumerable<HelloDto> helloDtos, CancellationToken ct = default)
    {
        return await _flurlClient!
            .Request("api", "v3","terminals", "hello").WithOAuthBearerToken(await GetToken(ct))
            .PostJsonAsync(helloDtos, ct).ReceiveJson<HelloResponse[]>();
    }

    public async Task<HeartBeatResponse[]> HeartBeatAsync(List<HeartBeatDto> heartBeatDtos,
        CancellationToken ct = default)
    {
        var flurlRequest = _flurlClient!
            .Request("api", "v3", "terminals", "heartbeat")
            .WithTimeout(10);

        // Retries up to 5 more times, 5 seconds apart, and only on the 10-second timeout, so the
        // worst case is 6 × 10 s + 5 × 5 s = 85 s. The token is fetched inside the retried
        // delegate, so a retry can use a renewed token. Any other Flurl error propagates at once.
        return await Policy<HeartBeatResponse[]>.Handle<FlurlHttpTimeoutException>()
            .WaitAndRetryAsync(5, i => TimeSpan.FromSeconds(5))
            .ExecuteAsync(async () => await flurlRequest
                .WithOAuthBearerToken(await GetToken(ct))
                .PostJsonAsync(heartBeatDtos, ct).ReceiveJson<HeartBeatResponse[]>());
    }

    public async Task<HttpResponseMessage> SubmitScanAsync(string scanProfileId, object data,
        CancellationToken ct = default)
    {
        // No timeout is set here, unlike the certificate and config calls. The raw response
        // message is returned to the caller.
        return await _flurlClient!.Request("api", "v3", "scanProfiles", scanProfileId, "submit")
            .WithOAuthBearerToken(await GetToken(ct))
            .PostJsonAsync(data, ct);
    }

    public async Task DiscoverTerminalAsync(string address, CancellationToken ct = default)
    {
        await _flurlClient!.Request("api", "v3", "terminals", "register").WithOAuthBearerToken(await GetToken(ct)).PostJsonAsync(new { address }, cancellationToken: ct);
    }
}

/// <summary>
/// Holds a token response together with the local time it was stored, so its expiry can be judged
/// from the ExpiresIn seconds.
/// </summary>
public class AuthData
{
    private AuthorizationOutputDto _token;
    private DateTime _tokenAcquiredTime;

    public AuthorizationOutputDto Token
    {
        get => _token;
        set
        {
            _token = value;
            _tokenAcquiredTime = DateTime.Now;
        }
    }

    public bool IsValid()
    {
        if (Token == null)
        {
            return false;
        }

        // The token counts as valid only while at least five minutes remain: with ExpiresIn 3600
        // and a token stored at time t, IsValid turns false from t + 55 minutes.
        return _tokenAcquiredTime.Add(TimeSpan.FromSeconds(_token.ExpiresIn)) >= DateTime.Now.Add(TimeSpan.FromMinutes(5));
    }
}
