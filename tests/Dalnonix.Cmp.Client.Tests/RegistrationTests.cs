/*
 * Job 1 (registration, binding, the delegate and LegacyConfiguration) and job 2 (EnsureConfiguration).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Dalnonix.Cmp.Client.Tests;

public class RegistrationTests
{
    private const string Section = "Dalnonix:Cmp:Client:";
    /// <summary>
    /// The older section, read only as a source of ClientId and ClientSecret.
    /// </summary>
    private const string Legacy = "EPiServer:Cms:ContentMarketingPlatform:";

    [Fact]
    public void AddDalnonixCmpClient_BindsTheSectionAppliesTheDelegateAndFillsLegacyCredentials()
    {
        var settings = new Dictionary<string, string>
        {
            [Section + "ApiUrl"] = "http://bound.test/v3/",
            [Section + "TokenUrl"] = "http://bound.test/token",
            [Section + "ClientId"] = "bound-id",
            [Section + "ClientSecret"] = "bound-secret",
        };
        // The delegate replaces only ApiUrl; TokenUrl and ClientId must keep their bound values.
        using (var host = TestHosts.Build(settings, services => services.AddDalnonixCmpClient(o => o.ApiUrl = "http://delegate.test/v3/")))
        {
            host.Get<ICmpClient>().EnsureConfiguration();
            Assert.NotNull(host.Get<ICmpLineageClient>());
            Assert.NotNull(host.Get<ICmpAssetClient>());
            var options = host.Get<IOptions<CmpClientOptions>>().Value;
            Assert.Equal(("http://delegate.test/v3/", "http://bound.test/token", "bound-id"), (options.ApiUrl, options.TokenUrl, options.ClientId));
        }

        // (ClientId, ClientSecret, older ClientId, older ClientSecret) -> the credentials used.
        var cases = new[]
        {
            ("", "", "old-id", "old-secret", "old-id", "old-secret"),
            ("new-id", "", "old-id", "old-secret", "new-id", ""),
            ("", "", "old-id", "", "", ""),
        };
        // The cases show that the older pair is used only when both new values are empty and both
        // older values are set, and is never mixed with a new value.
        foreach (var (id, secret, oldId, oldSecret, expectedId, expectedSecret) in cases)
        {
            settings = new Dictionary<string, string>
            {
                [Section + "ClientId"] = id,
                [Section + "ClientSecret"] = secret,
                [Legacy + "ClientId"] = oldId,
                [Legacy + "ClientSecret"] = oldSecret,
            };
            using var host = TestHosts.Build(settings);
            var options = host.Get<IOptions<CmpClientOptions>>().Value;
            Assert.Equal((expectedId, expectedSecret), (options.ClientId, options.ClientSecret));
        }
    }

    [Fact]
    public void EnsureConfiguration_ThrowsForTheFirstEmptyValue()
    {
        var keys = new[] { "ApiUrl", "TokenUrl", "ClientId", "ClientSecret" };
        for (var i = 0; i < keys.Length; i++)
        {
            // keys[i] and every key after it are empty, so keys[i] is the first one.
            var settings = keys.ToDictionary(key => Section + key, key => Array.IndexOf(keys, key) < i ? "http://set.test/" : "");
            using var host = TestHosts.Build(settings);
            var error = Assert.Throws<ArgumentException>(() => host.Get<ICmpClient>().EnsureConfiguration());
            Assert.Equal($"Invalid configuration for {keys[i]}", error.Message);
        }
    }
}
