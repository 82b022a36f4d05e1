/*
 * Describes one outgoing HTTP call and has properties for its status code, response text and
 * exception. The defaults are a UTF-8 JSON POST.
 */
using System.Text;

namespace FENVOZO.Models;

public class ApiRequest(string url)
{
    public string Url { get; set; } = url;

    public string Method { get; set; } = "POST";

    public string ContentType { get; set; } = "application/json";

    public Encoding Encoding { get; set; } = Encoding.UTF8;

    /// <summary>Query parameters for GET, the body otherwise.</summary>
    public object? Params { get; set; }

    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>The named HttpClient; "RequestService" when null.</summary>
    public string? ClientName { get; set; }

    public TimeSpan? Timeout { get; set; }

    public int? StatusCode { get; set; }

    public string? Response { get; set; }

    public Exception? Exception { get; set; }
}
