/*
 * Fills the default client's credentials from an older configuration section during
 * post-configuration, which runs after binding and any Configure delegate. It acts only when
 * ClientId and ClientSecret are both empty, and copies only when both older values are present;
 * for example, a set ClientId with an empty ClientSecret leaves both unchanged. The name argument
 * is ignored, so every named instance is treated the same.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cmp.Client;

/// <summary>
/// Configures <see cref="CmpClientOptions"/> for legacy/existing configurations.
/// </summary>
internal class LegacyConfiguration : IPostConfigureOptions<CmpClientOptions>
{
    private readonly IConfiguration _configuration;

    public LegacyConfiguration(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <inheritdoc/>
    public void PostConfigure(string name, [DisallowNull] CmpClientOptions options)
    {
        // Existing customers may have the ClientId and ClientSecret set on EPiServer:Cms section. 
        // Copy them to CmpClientOptions if not set.
        if (string.IsNullOrEmpty(options.ClientId) && string.IsNullOrEmpty(options.ClientSecret))
        {
            var clientId = _configuration["EPiServer:Cms:ContentMarketingPlatform:ClientId"];
            var clientSecret = _configuration["EPiServer:Cms:ContentMarketingPlatform:ClientSecret"];
            if (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret))
            {
                options.ClientId = clientId;
                options.ClientSecret = clientSecret;
            }
        }
    }
}
