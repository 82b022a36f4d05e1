/*
 * Login and password are required and are checked by the generated validator; the sender may be
 * null.
 */
using System.ComponentModel.DataAnnotations;

using Microsoft.Extensions.Options;

namespace FENVOZO.Infrastructure.Services.Sms;

public class QtelecomOptions
{
    public string? QtelecomSender { get; set; }
    [Required]
    public string QtelecomLogin { get; set; } = string.Empty;
    [Required]
    public string QtelecomPassword { get; set; } = string.Empty;
}

[OptionsValidator]
public partial class QtelecomOptionsValidator : IValidateOptions<QtelecomOptions>
{
}
