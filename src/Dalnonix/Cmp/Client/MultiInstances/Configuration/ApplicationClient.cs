/*
 * Credentials for one application in a multi-instance mapping; AllowActAs is optional and defaults
 * to false.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cmp.Client.MultiInstances.Configuration;

public class ApplicationClient
{
    [Required]
    public Guid ApplicationId { get; set; }

    [Required]
    public string ClientId { get; set; }

    [Required]
    public string ClientSecret { get; set; }

    public bool AllowActAs { get; set; }
}
