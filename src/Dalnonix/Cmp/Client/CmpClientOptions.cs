/*
 * Default-client settings that add required token and API endpoints, each with a built-in default
 * value.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cmp.Client;

public class CmpClientOptions : CmpClientOptionsBase
{
    [Required]
    public string TokenUrl { get; set; } = "https://accounts.cmp.dalnonix.com/o/oauth2/v1/token";

    [Required]
    public string ApiUrl { get; set; } = "https://api.cmp.dalnonix.com/v3/";
}
