/*
 * Pairs one application's credentials with one platform instance's options; both are marked
 * required.
 */
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Cmp.Client.MultiInstances.Configuration;

public class ApplicationCmpInstanceMapping
{
    [Required]
    public ApplicationClient Application { get; set; }

    [Required]
    public CmpClientOptionsBase CmpInstance { get; set; }
}
