/*
 * Credentials and per-request switches for one platform instance; UserSSOId, DegradedMode and
 * OrgSSOId carry no Required mark.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cmp.Client;

public class CmpClientOptionsBase
{
    [Required]
    public string ClientId { get; set; }

    [Required]
    public string ClientSecret { get; set; }

    public string UserSSOId { get; set; }

    public bool DegradedMode { get; set; }

    public string OrgSSOId { get; set; }
}
