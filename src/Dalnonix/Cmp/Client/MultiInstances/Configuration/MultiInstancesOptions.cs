/*
 * Endpoints shared by all mapped instances, plus the mapping list. Mappings has only a getter, so
 * configuration binding adds entries into the existing list.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cmp.Client.MultiInstances.Configuration;

public class MultiInstancesOptions
{
    internal const string ConfigSectionPath = "Dalnonix:Cmp:MultiInstances";

    [Required]
    public string CmpApiUrl { get; set; } = "https://api.cmp.dalnonix.com/v3/";

    [Required]
    public string CmpTokenUrl { get; set; } = "https://accounts.cmp.dalnonix.com/o/oauth2/v1/token";

    public ICollection<ApplicationCmpInstanceMapping> Mappings { get; } = new List<ApplicationCmpInstanceMapping>();
}
