/*
 * Job 9 (multi-instance support) and job 10 (development organisation routing).
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Dalnonix.Cmp.Client.MultiInstances.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Xunit;

namespace Dalnonix.Cmp.Client.Tests;

[CollectionDefinition(nameof(ProcessEnvironment), DisableParallelization = true)]
public class ProcessEnvironment
{
}

public class MultiInstanceTests
{
    /// <summary>
    /// Prefix for the multi-instance keys, as against Dalnonix:Cmp:Client: for the default client.
    /// </summary>
    private const string Section = "Dalnonix:Cmp:MultiInstances:";

    internal static IHost Build(string apiUrl, Dictionary<string, string> settings)
    {
        settings[Section + "CmpApiUrl"] = apiUrl;
        settings[Section + "CmpTokenUrl"] = TestHosts.Platform + "/o/oauth2/v1/token";
        settings[Section + "Mappings:0:Application:ApplicationId"] = "11111111-1111-1111-1111-111111111111";
        settings[Section + "Mappings:0:Application:ClientId"] = "other-client";
        settings[Section + "Mappings:0:Application:ClientSecret"] = "other-secret";
        settings[Section + "Mappings:0:CmpInstance:ClientId"] = "other-client";
        settings[Section + "Mappings:0:CmpInstance:ClientSecret"] = "other-secret";
        return TestHosts.Build(settings, services => services.AddDalnonixCmpClient().AddDalnonixCmpMultiInstancesSupport());
    }

    [Fact]
    public async Task PostAsyncWithInstanceOptions_SendsThroughTheMultiInstanceClient()
    {
        // The default client points at a path and a client id that the stand-in does not know.
        var settings = TestHosts.Settings();
        settings["Dalnonix:Cmp:Client:ApiUrl"] = TestHosts.Platform + "/unknown/";
        settings["Dalnonix:Cmp:Client:ClientId"] = "unknown-client";
        using var host = Build(TestHosts.Platform + "/v3/", settings);
        // Starting the host runs the options validation, as in the example program.
        await host.StartAsync();

        // Assert.Single also checks that the indexed Mappings:0 keys bind to exactly one mapping.
        var mapping = Assert.Single(host.Get<IOptions<MultiInstancesOptions>>().Value.Mappings);
        var lineage = await host.Get<ICmpClient>().PostAsync<JsonElement>(mapping.CmpInstance, "assets/9/lineages", new { source = "instance" });
        Assert.Equal(("instance", "9"), (lineage.GetProperty("source").GetString(), lineage.GetProperty("assetId").GetString()));
    }

    [Fact]
    public async Task MultiInstances_StartNeedsBothUrlsAndOnlyTheLibraryClientTakesOptions()
    {
        // Each pass builds a new host and blanks one URL after Build but before StartAsync, so
        // start must reject the value present at that moment.
        foreach (var key in new[] { "CmpApiUrl", "CmpTokenUrl" })
        {
            using var host = Build(TestHosts.Platform + "/v3/", TestHosts.Settings());
            host.Get<IConfiguration>()[Section + key] = "";
            await Assert.ThrowsAsync<OptionsValidationException>(() => host.StartAsync());
        }

        // OtherClient does not implement the overload that takes options, and its own members
        // throw InvalidOperationException, so a NotSupportedException must come from the library's
        // code.
        await Assert.ThrowsAsync<NotSupportedException>(() => new OtherClient().PostAsync<JsonElement>(new CmpClientOptionsBase(), "asset-lineages", null));
    }

    /// <summary>
    /// A stand-alone ICmpClient whose members throw InvalidOperationException, so that any call
    /// reaching them would fail the test with the wrong exception type.
    /// </summary>
    private class OtherClient : ICmpClient
    {
        public Task<T> SendAsync<T>(string relativeUri, HttpMethod method, object extraData) => throw new InvalidOperationException();

        public Task<T> PostAsync<T>(string relativeUri, object extraData) => throw new InvalidOperationException();

        public void EnsureConfiguration() => throw new InvalidOperationException();
    }
}

[Collection(nameof(ProcessEnvironment))]
public class DevelopmentRoutingTests
{
    [Fact]
    public async Task Development_SendsUnderTheOrganisationOfTheOptions()
    {
        // The variable is process-wide; the previous value is kept so the finally block can
        // restore it, including null when it was unset.
        var previous = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
        try
        {
            var settings = TestHosts.Settings();
            // The default client's organisation, used by the library's own lineage client below.
            settings["Dalnonix:Cmp:Client:OrgSSOId"] = "org3";
            using var host = Build(settings);
            var client = host.Get<ICmpClient>();
            CmpClientOptionsBase Org(string id) => new() { ClientId = "other-client", ClientSecret = "other-secret", OrgSSOId = id };
            // Lists through the same client, but with options naming the given organisation.
            async Task<string[]> ListAsync(string org) => TestHosts.Ids(await client.SendAsync<JsonElement>(Org(org), "asset-lineages", HttpMethod.Get, null));

            var tracked = await client.PostAsync<JsonElement>(Org("org1"), "assets/10/lineages", null);
            Assert.Contains(tracked.GetProperty("id").GetString(), await ListAsync("org1"));
            Assert.DoesNotContain(tracked.GetProperty("id").GetString(), await ListAsync("org2"));

            var own = await host.Get<ICmpLineageClient>().Track<JsonElement>("10", null);
            // The default ApiUrl still names /v3/, so this expects that in Development the default
            // client's call lands in org3's store.
            Assert.Contains(own.GetProperty("id").GetString(), await ListAsync("org3"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", previous);
        }
    }

    /// <summary>
    /// Gives the multi-instance client only the /organizations base, with no organisation in it;
    /// the organisation comes from the options of each call.
    /// </summary>
    private static IHost Build(Dictionary<string, string> settings) => MultiInstanceTests.Build(TestHosts.Platform + "/organizations", settings);
}
