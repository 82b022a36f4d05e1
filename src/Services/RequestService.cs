/*
 * Sends an HTTP request described by an ApiRequest and converts the reply to the caller's type.
 * Params go into the query string for GET and into a body for every other method, where
 * ContentType picks the format: the injected serializer for JSON, reflection over public
 * properties for form and multipart data. Status code, raw reply and any exception are written
 * back onto the ApiRequest for callers to read afterwards.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using FENVOZO.Analyzers;
using FENVOZO.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using FENVOZO.Interfaces;
using FENVOZO.Infrastructure.Services.Sms;
using Newtonsoft.Json;

namespace FENVOZO.Infrastructure.Services;

[DiGenerate]
public class RequestService(IHttpClientFactory clientFactory, ISerializer serializer) : IRequestService
{
    /// <summary>
    /// Every exception from building, sending, reading or deserializing is caught, so a failure
    /// shows only as a default result plus request.Exception; a non-success status is not a
    /// failure, and its body is still read.
    /// </summary>
    public async Task<T?> Run<T>(ApiRequest request)
    {
        try
        {
            string? formData = null;
            HttpContent? content = null;
            if (request.Method.Equals("GET", StringComparison.InvariantCultureIgnoreCase))
                formData = FormSerialize(request.Params);
            else
                content = BodySerialize(request.Params, request.ContentType, request.Encoding);
            using var response = await Run(request, formData, content);
            request.StatusCode = (int) response.StatusCode;
            // For bool only the 2xx check is returned and the body is never read, so
            // request.Response is not set.
            if (typeof(T) == typeof(bool)) return (T) (object) response.IsSuccessStatusCode;
            // The response is disposed on return, so the stream holds a copy of its content.
            if (typeof(T) == typeof(Stream)) return (T) (object) new MemoryStream(await response.Content.ReadAsByteArrayAsync());
            request.Response = await response.Content.ReadAsStringAsync();
            // An empty body returns default for every T, so a string caller gets null rather than
            // an empty string.
            if (string.IsNullOrEmpty(request.Response))
                return default(T?);
            if (typeof(T) == typeof(string))
                return (T) (object) request.Response;
            return serializer.FromString<T>(request.Response);
        }
        catch (Exception ex)
        {
            request.Exception = ex;
            return default(T?);
        }
    }

    private async Task<HttpResponseMessage> Run(ApiRequest request, string? urlParams, HttpContent? body)
    {
        var client = clientFactory.CreateClient(request.ClientName ?? "RequestService");
        if (request.Timeout != null)
            client.Timeout = request.Timeout.Value;
        using var requestMsg =
            new HttpRequestMessage(new HttpMethod(request.Method),
                request.Url + (!string.IsNullOrEmpty(urlParams) ? "?" + urlParams : string.Empty));
        // Content headers such as Content-Type can't go here, because HttpHeaders.Add throws for
        // them and Run<T> records the exception.
        if (request.Headers != null)
            foreach (var header in request.Headers)
                requestMsg.Headers.Add(header.Key, header.Value);
        requestMsg.Content = body;
        var responseMsg = await client.SendAsync(requestMsg);
        return responseMsg;
    }

    /// <summary>
    /// Content types are compared exactly, so a value with parameters falls through to the ToString
    /// branch; the multipart branch ignores the encoding argument.
    /// </summary>
    public HttpContent? BodySerialize(object? obj, string? contentType, Encoding encoding)
    {
        if (obj == null) return null;
        switch (obj)
        {
            case string str:
                return new StringContent(str, encoding, contentType);
        }

        if (contentType == "application/json")
            return new StringContent(serializer.ToString(obj), encoding, contentType); 
        if (contentType == "application/x-www-form-urlencoded")
            return new StringContent(FormSerialize(obj), encoding, contentType);
        if (contentType == "multipart/form-data")
            return MultipartSerialize(obj);
        return new StringContent(obj.ToString() ?? string.Empty, encoding, contentType);
    }

    /// <summary>
    /// Null values are skipped and only values are URL-encoded, e.g. new { A = 1, B =
    /// (string?)null, C = "x y" } gives A=1&amp;C=x+y; a null object gives an empty string, so no
    /// '?' is appended.
    /// </summary>
    private static string FormSerialize(object? obj)
    {
        if (obj == null) return string.Empty;
        var result = obj.GetType().GetProperties().Where(x => x.GetValue(obj) != null)
            .Select(x => $"{PropName(x)}={PropValue(x, obj)}");
        return string.Join("&", result.ToArray());
    }

    private static MultipartFormDataContent MultipartSerialize(object obj)
    {
        var content = new MultipartFormDataContent();
        
        foreach (var prop in obj.GetType().GetProperties())
        {
            var key = PropName(prop);
            var value = prop.GetValue(obj);
            
            if (value == null) continue;

            MultipartAdd(content, key, value);
        }

        return content;
    }

    /// <summary>
    /// Collections recurse with '[]' appended to the key, so a list property Tags with two items
    /// yields two parts named Tags[]; form files become file parts with their own file name and
    /// content type, and anything else is a text part.
    /// </summary>
    private static void MultipartAdd(MultipartFormDataContent content, string key, object value)
    {
        var type = value.GetType();

        if (typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string))
        {
            foreach (var item in (IEnumerable)value)
                MultipartAdd(content, key + "[]", item);

            return;
        }

        if (typeof(IFormFile).IsAssignableFrom(type))
        {
            var file = (IFormFile)value;
            var streamContent = new StreamContent(file.OpenReadStream());
            streamContent.Headers.ContentType =
                System.Net.Http.Headers.MediaTypeHeaderValue.Parse(file.ContentType);
            
            content.Add(streamContent, key, file.FileName);
            return;
        }

        content.Add(new StringContent(value.ToString() ?? string.Empty), key);
    }
    
    /// <summary>
    /// A JsonProperty name takes precedence over the property name, so form fields follow the same
    /// attribute that Newtonsoft JSON uses.
    /// </summary>
    private static string PropName(PropertyInfo prop)
        => prop.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName ?? prop.Name;
    
    private static string PropValue(PropertyInfo prop, object obj)
        => System.Web.HttpUtility.UrlEncode(prop.GetValue(obj)?.ToString());
}
