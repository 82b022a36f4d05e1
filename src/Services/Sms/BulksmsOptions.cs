/*
 * Gateway settings for BulksmsService; login and password are marked Required, the sender is
 * optional.
 */
using System.ComponentModel.DataAnnotations;

namespace FENVOZO.Infrastructure.Services.Sms;

public class BulksmsOptions
{
    [Required] 
    public string BulksmsLogin { get; set; } = string.Empty;
    [Required]
    public string BulksmsPassword { get; set; } = string.Empty;
    public string? BulksmsSender { get; set; }
}
