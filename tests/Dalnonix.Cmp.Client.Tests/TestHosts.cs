/*
 * Test helpers: starts the platform stand-in once, in-process on a free port of 127.0.0.1, and
 * builds generic hosts that register the library the way a web application's startup does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dalnonix.Cmp.Platform;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalnonix.Cmp.Client.Tests;

internal static class TestHosts
{
    public const string AssetId = "0b8a3c1e-5d2f-4e7a-9c6b-1f2e3d4c5b6a";

    /// <summary>
    /// Lazy runs the start once even when tests ask for Platform at the same time. The server is
    /// never stopped, so its stored lineages last for the whole run.
    /// </summary>
    private static readonly Lazy<string> LazyPlatform = new(() =>
    {
        var app = CmpPlatformServer.Create(new[]
        {
            "--urls=http://127.0.0.1:0",
            "--Clients:test-client=test-secret",
            "--Clients:other-client=other-secret",
            $"--Assets:{AssetId}:title=Test asset",
        });
        app.StartAsync().GetAwaiter().GetResult();
        // With port 0 the real address is known only after start, and it is read from Urls.
        return app.Urls.Single();
    });

    public static string Platform => LazyPlatform.Value;

    /// <summary>
    /// Returns a new dictionary on each call, so a test's changes never reach another test.
    /// </summary>
    public static Dictionary<string, string> Settings() => new()
    {
        ["Dalnonix:Cmp:Client:ApiUrl"] = Platform + "/v3/",
        ["Dalnonix:Cmp:Client:TokenUrl"] = Platform + "/o/oauth2/v1/token",
        ["Dalnonix:Cmp:Client:ClientId"] = "test-client",
        ["Dalnonix:Cmp:Client:ClientSecret"] = "test-secret",
    };

    public static IHost Build(Dictionary<string, string> settings, Action<IServiceCollection> register = null)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Configuration.AddInMemoryCollection(settings);
        (register ?? (services => services.AddDalnonixCmpClient()))(builder.Services);
        return builder.Build();
    }

    public static T Get<T>(this IHost host) => host.Services.GetRequiredService<T>();

    public static string[] Ids(JsonElement lineages) => lineages.EnumerateArray().Select(l => l.GetProperty("id").GetString()).ToArray();
}
