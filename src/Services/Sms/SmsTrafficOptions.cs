/*
 * Login and password are marked Required; the sender has no default and may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace FENVOZO.Infrastructure.Services.Sms;

public class SmsTrafficOptions
{
    public string SmsTrafficSender { get; set; }
    [Required]
    public string SmsTrafficLogin { get; set; } = string.Empty;
    [Required]
    public string SmsTrafficPassword { get; set; } = string.Empty;
}
