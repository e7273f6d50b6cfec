using System.Threading.Tasks;

namespace Dalnonix.Cmp.Client;

/// <summary>
/// Supports communication between the CMS and the Content Marketing Platform(CMP) in searching lineage items.
/// </summary>
public interface ICmpLineageClient
{
    /// <summary>
    /// Searches all the lineage items.
    /// </summary>
    /// <typeparam name="T">The type of the returned data.</typeparam>
    /// <param name="extraData">Extra request content</param>
    Task<T> List<T>(object extraData);

    /// <summary>
    /// Track given asset id.
    /// </summary>
    /// <typeparam name="T">The type of the returned data.</typeparam>
    /// <param name="assetId">The id of an asset to track.</param>
    /// <param name="extraData">Extra request content</param>
    Task<T> Track<T>(string assetId, object extraData);

    /// <summary>
    /// UnTrack given asset id.
    /// The tracking Id represents the id of the underlying edge that is to be deleted.
    /// </summary>
    /// <typeparam name="T">The type of the returned data.</typeparam>
    /// <param name="assetId">The id of an asset to untrack.</param>
    /// <param name="trackingId">A specific edge id to be deleted.</param>
    /// <param name="extraData">Extra request content</param>
    Task<T> UnTrack<T>(string assetId, string trackingId, object extraData);
}
