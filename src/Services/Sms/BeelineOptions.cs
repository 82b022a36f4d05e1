/*
 * Gateway settings for BeelineService; login and password are marked Required, the sender is
 * optional.
 */
using System.ComponentModel.DataAnnotations;

namespace FENVOZO.Infrastructure.Services.Sms;

public class BeelineOptions
{
    [Required] 
    public string BeelineLogin { get; set; } = string.Empty;
    [Required]
    public string BeelinePassword { get; set; } = string.Empty;
    public string? BeelineSender { get; set; }
}
