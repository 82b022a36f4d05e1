using System.Net.Mail;

namespace FENVOZO.Utils;

public static class StringExtensions
{
    /// <summary>The extension of the path with its dot, e.g. ".png", without a url's query; empty when there is none.</summary>
    public static string FileExt(this string path)
        => Path.GetExtension(Uri.TryCreate(path, UriKind.Absolute, out var uri) && !uri.IsFile ? uri.AbsolutePath : path);

    public static bool IsValidEmail(this string email) => MailAddress.TryCreate(email, out _);
}
