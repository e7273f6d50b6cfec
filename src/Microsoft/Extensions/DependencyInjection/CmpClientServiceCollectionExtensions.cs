/*
 * Registers the platform client with dependency injection: option binding, named HTTP clients with
 * their handler pipelines, and one implementation behind three interfaces. Both public entry
 * points go through TryAddCmpClient, so the default named client is set up whichever one is
 * called. Each named client turns off automatic redirects and adds two delegating handlers. The
 * first one added runs outermost: CmpJsonContentHandler sets the Accept header, CmpRedirectHandler
 * sends the request and replays any redirect, and the JSON handler then rewrites the content type
 * of the final response. Base addresses are read from options when a client is created, not at
 * registration.
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Dalnonix.Cmp.Client;
using Dalnonix.Cmp.Client.MultiInstances.Configuration;

namespace Microsoft.Extensions.DependencyInjection;

public static class CmpClientServiceCollectionExtensions
{
    internal static readonly string CmpClientSectionPath = "Dalnonix:Cmp:Client";

    /// <summary>
    /// Adds the Dalnonix Content Marketing Platform (CMP) client to the web application.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The CMP client could be configured by either <see cref="CmpClientOptions"/> in the configuration or the <paramref name="options"/>, if configured.
    /// The options configured in <paramref name="options"/> overrides those in the configuration.
    /// </para>
    /// <para>
    /// Should call this method before using any of the tracking API in Startup.cs.
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> is null.</exception>
    /// <seealso cref="CmpClientOptions"/>
    public static IServiceCollection AddDalnonixCmpClient(
        this IServiceCollection services,
        Action<CmpClientOptions> options = null)
    {
        // Configure actions run in registration order, so the bound section is applied first and
        // the delegate second, which lets the delegate override it. LegacyConfiguration's
        // post-configure runs after both.
        services
            .AddOptions<CmpClientOptions>()
            .BindConfiguration(CmpClientSectionPath);

        if (options != null)
        {
            services.Configure(options);
        }

        services.TryAddCmpClient();

        return services;
    }

    /// <summary>
    /// Adds the Dalnonix Content Marketing Platform (CMP) multi-instance support to the web application.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> is null.</exception>
    public static IServiceCollection AddDalnonixCmpMultiInstancesSupport(
        this IServiceCollection services,
        Action<MultiInstancesOptions> options = null)
    {
        // Unlike the default options, these are checked against their data annotations when the
        // host starts. An empty CmpApiUrl or CmpTokenUrl therefore stops startup instead of
        // failing the first request.
        services
            .AddOptions<MultiInstancesOptions>()
            .BindConfiguration(MultiInstancesOptions.ConfigSectionPath)
            .ValidateDataAnnotations()
            .ValidateOnStart();

        if (options != null)
        {
            services.Configure(options);
        }

        services.TryAddCmpClient();
        // Mirrors the default client's pipeline but takes its base address from CmpApiUrl. The
        // extension overloads in ICmpClientExtensions send through this name.
        services.AddHttpClient(CmpClient.CmpMultiInstancesClientNamed, (sp, client) =>
            {
                var multiInstancesOptions = sp.GetRequiredService<IOptions<MultiInstancesOptions>>().Value;
                client.BaseAddress = new Uri(multiInstancesOptions.CmpApiUrl);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler()
            {
                AllowAutoRedirect = false,
            })
            .AddHttpMessageHandler<CmpJsonContentHandler>()
            .AddHttpMessageHandler<CmpRedirectHandler>();

        return services;
    }

    private static IServiceCollection TryAddCmpClient(this IServiceCollection services)
    {
        services.AddMemoryCache();
        services.ConfigureOptions<LegacyConfiguration>();
        // Transient because each pipeline the factory builds needs its own handler instances; a
        // delegating handler's inner handler cannot be reassigned once it has sent a request.
        services.TryAddTransient<CmpJsonContentHandler>();
        services.TryAddTransient<CmpRedirectHandler>();

        // Automatic redirects are off on the primary handler so that 3xx responses reach
        // CmpRedirectHandler, which resends them with the same method and body.
        services.AddHttpClient(CmpClient.CmpOpenApiClientNamed, (sp, client) =>
            {
                var options = sp.GetRequiredService<IOptions<CmpClientOptions>>().Value;
                client.BaseAddress = new Uri(options.ApiUrl);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler()
            {
                AllowAutoRedirect = false,
            })
            .AddHttpMessageHandler<CmpJsonContentHandler>()
            .AddHttpMessageHandler<CmpRedirectHandler>();

        // Each TryAddSingleton is its own descriptor, so resolving different interfaces gives
        // separate CmpClient instances. Only the first registration of each interface is kept.
        services.TryAddSingleton<ICmpClient, CmpClient>();
        services.TryAddSingleton<ICmpLineageClient, CmpClient>();
        services.TryAddSingleton<ICmpAssetClient, CmpClient>();

        return services;
    }
}

internal class CmpJsonContentHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        request.Headers.Accept.Clear();
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // We don't use JsonContentHandler because we need to “clean” the content type.
        // CMP responds with application/json; charset=utf-8 for the content type.
        // This will break our services (e.g Delivery API).
        var response = await base.SendAsync(request, cancellationToken);
        response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return response;
    }
}

internal class CmpRedirectHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // HttpClient always follow the redirect and always downgrade the Post to Get.
        // So we need to manual redirect and keep the POST method.
        var response = await base.SendAsync(request, cancellationToken);
        // The listed names are aliases in pairs (301, 302, 303, 307), plus 308. All of them,
        // including 303, are replayed with the original method.
        if (response.StatusCode is System.Net.HttpStatusCode.Moved or // HTTP1.0
            System.Net.HttpStatusCode.MovedPermanently or // HTTP1.1
            System.Net.HttpStatusCode.Found or // HTTP1.0
            System.Net.HttpStatusCode.Redirect or // HTTP1.1
            System.Net.HttpStatusCode.RedirectMethod or // HTTP1.0
            System.Net.HttpStatusCode.SeeOther or // HTTP1.1
            System.Net.HttpStatusCode.RedirectKeepVerb or // HTTP1.0
            System.Net.HttpStatusCode.TemporaryRedirect or // HTTP1.1
            System.Net.HttpStatusCode.PermanentRedirect) // RFC 7538
        {
            // Perform a redirect
            request = CloneRequest(request, response.Headers.Location);
            response.Dispose();
            // This goes to base.SendAsync, not back through this method, so only one redirect is
            // followed; a second 3xx is returned as is.
            response = await base.SendAsync(request, cancellationToken);
        }

        return response;
    }

    /// <summary>
    /// Builds a new message for the target URI with the same method, version, options and headers;
    /// Content is the same object, not a copy. Authorization and X-USER-SSO-ID are left out when
    /// the scheme, host or port differ, so a redirect to another host loses them while one to
    /// another path keeps them. A relative target resolves against the original request's URI.
    /// </summary>
    public static HttpRequestMessage CloneRequest(HttpRequestMessage req, Uri redirectedUri = null)
    {
        var targetUri = redirectedUri == null ? req.RequestUri : new Uri(req.RequestUri, redirectedUri);
        var sameOrigin = IsSameOrigin(req.RequestUri, targetUri);
        var result = new HttpRequestMessage(req.Method, targetUri);
        result.Content = req.Content;
        result.Version = req.Version;
        foreach (var prop in req.Options)
        {
            result.Options.TryAdd(prop.Key, prop.Value);
        }

        foreach (var header in req.Headers)
        {
            if (!sameOrigin &&
                (string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(header.Key, "X-USER-SSO-ID", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            result.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return result;
    }

    private static bool IsSameOrigin(Uri original, Uri target)
    {
        // A missing or relative target resolves against the original host, so it counts as same
        // origin and the credentials are kept.
        if (target == null || !target.IsAbsoluteUri)
        {
            return true;
        }

        if (original == null || !original.IsAbsoluteUri)
        {
            return false;
        }

        // SchemeAndServer covers scheme, host and port, compared without regard to case.
        return Uri.Compare(original, target, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }
}
