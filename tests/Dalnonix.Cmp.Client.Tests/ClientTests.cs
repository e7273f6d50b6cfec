/*
 * Jobs 3 to 8 against the platform stand-in: authentication, sending with the default options, and
 * the lineage and asset calls.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Xunit;

namespace Dalnonix.Cmp.Client.Tests;

public class ClientTests
{
    /// <summary>
    /// The cache key under which the test expects the bearer header for client id test-client; the
    /// suffix is the configured ClientId.
    /// </summary>
    private const string TokenKey = "CmpTrackingClientAuthenticationHeaderToken:test-client";

    [Fact]
    public async Task Authenticate_FetchesOneTokenPerClientIdAndReusesIt()
    {
        using var host = TestHosts.Build(TestHosts.Settings());
        var cache = host.Get<IMemoryCache>();

        await host.Get<ICmpLineageClient>().List<JsonElement>(null);
        var token = cache.Get<AuthenticationHeaderValue>(TokenKey);
        Assert.Equal("Bearer", token.Scheme);

        await host.Get<ICmpClient>().SendAsync<JsonElement>("asset-lineages", HttpMethod.Get, null);
        // Assert.Same, not Equal: the second call, through a different client interface, must
        // reuse the cached instance instead of fetching and caching a new token.
        Assert.Same(token, cache.Get<AuthenticationHeaderValue>(TokenKey));
    }

    [Fact]
    public async Task Authenticate_SendsTheSsoHeaderAloneOrNeedsBothCredentials()
    {
        var settings = TestHosts.Settings();
        settings["Dalnonix:Cmp:Client:ClientId"] = "";
        settings["Dalnonix:Cmp:Client:ClientSecret"] = "";
        settings["Dalnonix:Cmp:Client:UserSSOId"] = "user-1";
        using (var host = TestHosts.Build(settings))
        {
            await host.Get<ICmpLineageClient>().List<JsonElement>(null);
        }

        settings["Dalnonix:Cmp:Client:UserSSOId"] = "";
        settings["Dalnonix:Cmp:Client:ClientId"] = "test-client";
        using (var host = TestHosts.Build(settings))
        {
            // A client id without a secret, and no SSO id to fall back on, must fail before any
            // token request, so nothing is cached under the key.
            await Assert.ThrowsAsync<ArgumentNullException>(() => host.Get<ICmpLineageClient>().List<JsonElement>(null));
            Assert.False(host.Get<IMemoryCache>().TryGetValue(TokenKey, out _));
        }

        settings["Dalnonix:Cmp:Client:ClientSecret"] = "wrong-secret";
        using (var host = TestHosts.Build(settings))
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => host.Get<ICmpLineageClient>().List<JsonElement>(null));
        }
    }

    [Fact]
    public async Task PostAsync_SendsTheJsonBodyAndReadsTheJsonReply()
    {
        using var host = TestHosts.Build(TestHosts.Settings());
        var lineage = await host.Get<ICmpClient>().PostAsync<JsonElement>("assets/4/lineages", new { source = "post" });
        Assert.Equal(("post", "4"), (lineage.GetProperty("source").GetString(), lineage.GetProperty("assetId").GetString()));
    }

    [Fact]
    public async Task SendAsync_DegradedModeEmptyReplyAndErrorStatus()
    {
        var settings = TestHosts.Settings();
        // Degraded mode must not change the results that follow: the post still returns the
        // lineage and a failing status still throws.
        settings["Dalnonix:Cmp:Client:DegradedMode"] = "true";
        using var host = TestHosts.Build(settings);
        var client = host.Get<ICmpClient>();
        var lineage = await client.PostAsync<JsonElement>("assets/44/lineages", new { source = "degraded" });
        Assert.Equal("degraded", lineage.GetProperty("source").GetString());

        var trackingId = lineage.GetProperty("id").GetString();
        // The first delete gets 204 with no body, which must come back as null for a nullable T.
        Assert.Null(await client.SendAsync<JsonElement?>($"assets/44/lineages/{trackingId}", HttpMethod.Delete, null));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.SendAsync<JsonElement?>($"assets/44/lineages/{trackingId}", HttpMethod.Delete, null));
    }

    [Fact]
    public async Task Track_StoresALineageForTheAsset()
    {
        using var host = TestHosts.Build(TestHosts.Settings());
        var lineage = await host.Get<ICmpLineageClient>().Track<JsonElement>("5", new { source = "track" });
        Assert.Equal(("track", "5"), (lineage.GetProperty("source").GetString(), lineage.GetProperty("assetId").GetString()));
        Assert.False(string.IsNullOrEmpty(lineage.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task List_ReturnsTheTrackedLineages()
    {
        using var host = TestHosts.Build(TestHosts.Settings());
        var lineages = host.Get<ICmpLineageClient>();
        var lineage = await lineages.Track<JsonElement>("6", null);
        // Other tests' lineages are in the same store, so only membership of this id is checked.
        Assert.Contains(lineage.GetProperty("id").GetString(), TestHosts.Ids(await lineages.List<JsonElement>(null)));
    }

    [Fact]
    public async Task UnTrack_RemovesTheLineage()
    {
        using var host = TestHosts.Build(TestHosts.Settings());
        var lineages = host.Get<ICmpLineageClient>();
        var trackingId = (await lineages.Track<JsonElement>("7", null)).GetProperty("id").GetString();
        await lineages.UnTrack<JsonElement?>("7", trackingId, null);
        // The delete is confirmed through a fresh list rather than by the reply to UnTrack.
        Assert.DoesNotContain(trackingId, TestHosts.Ids(await lineages.List<JsonElement>(null)));
    }

    [Fact]
    public async Task GetAssetMetadataById_ReadsTheAssetByContentGuid()
    {
        using var host = TestHosts.Build(TestHosts.Settings());
        var asset = await host.Get<ICmpAssetClient>().GetAssetMetadataById<JsonElement>(Guid.Parse(TestHosts.AssetId), null);
        Assert.Equal(("Test asset", TestHosts.AssetId), (asset.GetProperty("title").GetString(), asset.GetProperty("id").GetString()));
    }
}
