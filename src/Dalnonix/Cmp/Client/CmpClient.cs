/*
 * Sends requests to the platform. Each public method fixes a relative path and HTTP method, then
 * calls the internal SendAsync, which picks a named HttpClient, authenticates the request,
 * attaches the JSON body and reads the JSON reply. The public overloads use the default options
 * and token URL, while the extension overloads in ICmpClientExtensions pass per-instance options,
 * the multi-instance client and its token URL. Authentication sends either an SSO user header or a
 * bearer token from a client-credentials exchange, cached per client id in IMemoryCache until
 * shortly before it expires.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Dalnonix.Cmp.Client.MultiInstances.Configuration;

namespace Dalnonix.Cmp.Client;

internal class CmpClient : ICmpClient, ICmpLineageClient, ICmpAssetClient
{
    /// <summary>
    /// The client id is appended after a colon, so each credential set keeps its own cached token.
    /// </summary>
    private const string AuthCacheKey = "CmpTrackingClientAuthenticationHeaderToken";
    private readonly CmpClientOptions _defaultOptions;
    private readonly MultiInstancesOptions _multiInstancesOptions;
    private readonly IMemoryCache _cache;
    private readonly IHttpClientFactory _httpClientFactory;

    public CmpClient(
        IOptions<CmpClientOptions> options,
        IOptions<MultiInstancesOptions> multiInstancesOptions,
        IMemoryCache cache,
        IHttpClientFactory httpClientFactory)
    {
        _cache = cache;
        _defaultOptions = options.Value;
        _multiInstancesOptions = multiInstancesOptions.Value;
        _httpClientFactory = httpClientFactory;
    }

    public virtual async Task<T> SendAsync<T>(string relativeUri, HttpMethod method, object extraData)
    {
        var cmpClientOption = new CmpClientOptionsBase
        {
            ClientId = _defaultOptions.ClientId,
            ClientSecret = _defaultOptions.ClientSecret,
            DegradedMode = _defaultOptions.DegradedMode,
            UserSSOId = _defaultOptions.UserSSOId,
            OrgSSOId = _defaultOptions.OrgSSOId,
        };

        return await SendAsync<T>(CmpOpenApiClientNamed, _defaultOptions.TokenUrl, cmpClientOption, relativeUri, method, extraData);
    }

    internal MultiInstancesOptions GetMultiInstancesOptions() => _multiInstancesOptions;

    internal async Task<T> SendAsync<T>(string httpClientName, string tokenUrl, CmpClientOptionsBase cmpClientOptions, string relativeUri, HttpMethod method, object extraData)
    {
        // A relative path resolves against the client's BaseAddress. With a base ending in v3/,
        // assets/42/lineages ends up under v3, because the trailing slash keeps that segment.
        var request = new HttpRequestMessage(method, relativeUri);
        var httpClient = _httpClientFactory.CreateClient(httpClientName);
        // In development only: when the last segment of CmpApiUrl contains organizations, the base
        // becomes that URL plus a slash plus OrgSSOId and a slash, e.g. .../organizations with org1
        // gives .../organizations/org1/. CreateClient returns a new HttpClient on each call, so the
        // change lasts only for this request.
        if (IsDevelopment() && new Uri(_multiInstancesOptions.CmpApiUrl).Segments.Last().Contains("organizations"))
        {
            httpClient.BaseAddress = new Uri(AppendTrailingSlash(AppendTrailingSlash(_multiInstancesOptions.CmpApiUrl) + cmpClientOptions.OrgSSOId));
        }
        // The token request reuses this HttpClient, so it also passes through the JSON and
        // redirect handlers; its absolute token URL ignores BaseAddress.
        await AuthenticateRequest(httpClient, tokenUrl, cmpClientOptions, request);

        if (extraData != null)
        {
            // Degraded mode serializes to a string first, so the body has a known length;
            // JsonContent.Create serializes while sending.
            if (cmpClientOptions.DegradedMode)
            {
                request.Content = new StringContent(JsonSerializer.Serialize(extraData), Encoding.UTF8, "application/json");
            }
            else
            {
                request.Content = JsonContent.Create(extraData);
            }
        }

        var response = await httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // A declared zero length returns default(T), which is null for reference types, without
        // parsing. An unknown length still goes to the JSON reader.
        if (response.Content.Headers.ContentLength == 0)
        {
            return default;
        }

        return await response.Content.ReadFromJsonAsync<T>();
    }

    public virtual async Task<T> PostAsync<T>(string relativeUri, object extraData)
    {
        return await SendAsync<T>(relativeUri, HttpMethod.Post, extraData);
    }

    public virtual async Task<T> List<T>(object extraData)
    {
        return await SendAsync<T>("asset-lineages", HttpMethod.Get, extraData);
    }

    public virtual async Task<T> Track<T>(string assetId, object extraData)
    {
        return await SendAsync<T>($"assets/{assetId}/lineages", HttpMethod.Post, extraData);
    }

    public virtual async Task<T> UnTrack<T>(string assetId, string trackingId, object extraData)
    {
        return await SendAsync<T>($"assets/{assetId}/lineages/{trackingId}", HttpMethod.Delete, extraData);
    }

    public virtual async Task<T> GetAssetMetadataById<T>(Guid id, object extraData)
    {
        return await SendAsync<T>($"asset-urls/{id:N}", HttpMethod.Get, extraData);
    }

    /// <summary>
    /// Checks only the default options and throws ArgumentException for the first empty value, in
    /// the order ApiUrl, TokenUrl, ClientId, ClientSecret.
    /// </summary>
    public void EnsureConfiguration()
    {
        if (string.IsNullOrEmpty(_defaultOptions.ApiUrl))
        {
            throw new ArgumentException("Invalid configuration for ApiUrl");
        }

        if (string.IsNullOrEmpty(_defaultOptions.TokenUrl))
        {
            throw new ArgumentException("Invalid configuration for TokenUrl");
        }

        if (string.IsNullOrEmpty(_defaultOptions.ClientId))
        {
            throw new ArgumentException("Invalid configuration for ClientId");
        }

        if (string.IsNullOrEmpty(_defaultOptions.ClientSecret))
        {
            throw new ArgumentException("Invalid configuration for ClientSecret");
        }
    }

    protected virtual async Task AuthenticateRequest(HttpClient httpClient, string tokenUrl, CmpClientOptionsBase option, HttpRequestMessage request)
    {
        // A non-empty UserSSOId takes precedence: the request gets only that header, no token is
        // fetched and the credentials are not checked.
        if (!string.IsNullOrEmpty(option.UserSSOId))
        {
            request.Headers.Add("X-USER-SSO-ID", option.UserSSOId);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(option.ClientId) || string.IsNullOrWhiteSpace(option.ClientSecret))
            {
                throw new ArgumentNullException(nameof(option), "Client Id and Client Secret are required in CmpClientOptions.");
            }

            request.Headers.Authorization = await GetAccessToken(httpClient, tokenUrl, option);
        }
    }

    protected virtual async Task<AuthenticationHeaderValue> GetAccessToken(HttpClient httpClient, string tokenUrl, CmpClientOptionsBase option)
    {
        return await _cache.GetOrCreateAsync(AuthCacheKey + ':' + option.ClientId, async entry =>
        {
            var request = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(tokenUrl),
            };

            request.Headers.Add("Accept", "application/json");
            var payload = $"{{\"client_id\":\"{option.ClientId}\",\"client_secret\":\"{option.ClientSecret}\",\"grant_type\":\"client_credentials\"}}";
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var bearerToken = await response.Content.ReadFromJsonAsync<BearerToken>() ?? throw new InvalidOperationException("Token response was empty");

            // we'll just set cache time to 30 seconds less than the actual expiration time.
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(bearerToken.Expires_In - 30);

            // For example, Expires_In of 3600 keeps the header for 3570 seconds; Token_Type
            // becomes the scheme and Access_Token the parameter.
            return new AuthenticationHeaderValue(bearerToken.Token_Type, bearerToken.Access_Token);
        });
    }

    private static bool IsDevelopment() => Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")?.Equals(Environments.Development, StringComparison.OrdinalIgnoreCase) ?? false;

    private static string AppendTrailingSlash(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        var length = path.Length;

        // Empty input is returned unchanged; for example v3 becomes v3/, while v3/ is returned as
        // is.
        if (length == 0 || path[length - 1] == '/')
        {
            return path;
        }

        return path + "/";
    }

    /// <summary>
    /// ReadFromJsonAsync uses web defaults, which match names without regard to case, so these
    /// fields bind to token_type, access_token and expires_in.
    /// </summary>
    protected record BearerToken(string Token_Type, string Access_Token, int Expires_In);
    internal static readonly string CmpOpenApiClientNamed = nameof(CmpOpenApiClientNamed);
    internal static readonly string CmpMultiInstancesClientNamed = nameof(CmpMultiInstancesClientNamed);
}
