/*
 * Holds mail settings, each marked Required so a validator rejects configuration that leaves one
 * out.
 */
using System.ComponentModel.DataAnnotations;

namespace FENVOZO.Infrastructure.Services;

public class MailOptions
{
    [Required]   
    public string From { get; set; } = string.Empty;
    [Required]
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// An int always holds a value, so Required passes even when Port stays 0.
    /// </summary>
    [Required]
    public int Port { get; set; }
    [Required]
    public string Ssl { get; set; } = string.Empty;
    [Required]
    public string Username { get; set; } = string.Empty;
    [Required]
    public string Password { get; set; } = string.Empty;
}
