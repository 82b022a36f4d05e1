using System.Net.Mail;

namespace FENVOZO.Utils;

public static class StringExtensions
{
    /// <summary>The extension with its dot, e.g. ".png"; empty when there is none.</summary>
    public static string FileExt(this string path) => Path.GetExtension(path);

    public static bool IsValidEmail(this string email) => MailAddress.TryCreate(email, out _);
}
