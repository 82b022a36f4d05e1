/*
 * Holds the push gateway client credentials; the source-generated validator rejects either value
 * when it is missing or empty.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.Extensions.Options;

namespace FENVOZO.Infrastructure.Services;

public class HmsOptions
{
    [Required]
    public string HmsClientId { get; set; } = string.Empty;

    [Required]
    public string HmsClientSecret { get; set; } = string.Empty;
}

[OptionsValidator]
public partial class HmsOptionsValidator : IValidateOptions<HmsOptions>;
