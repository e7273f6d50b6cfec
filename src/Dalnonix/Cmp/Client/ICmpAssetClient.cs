using System;
using System.Threading.Tasks;

namespace Dalnonix.Cmp.Client;

/// <summary>
/// Supports communication between the CMS and the Content Marketing Platform(CMP) in asset searching.
/// </summary>
public interface ICmpAssetClient
{
    /// <summary>
    /// Gets an asset metadata by given content guid.
    /// </summary>
    /// <typeparam name="T">Asset metadata including asset.</typeparam>
    /// <param name="id">Content guid of an asset</param>
    /// <param name="extraData">Extra request content</param>
    Task<T> GetAssetMetadataById<T>(Guid id, object extraData);
}
