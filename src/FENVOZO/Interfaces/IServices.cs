/*
 * Service contracts for locking, caching, serialization, files, images, mail, outgoing HTTP
 * requests and SMS. Of these, AddExample registers only ILockService, with SemaphoreLockService.
 */
using System.Drawing;

namespace FENVOZO.Interfaces;

public interface ILockService
{
    /// <summary>
    /// The handle is an IAsyncDisposable, so a caller can hold it with await using.
    /// </summary>
    Task<IAsyncDisposable?> Acquire(string key);
    /// <summary>Null while the key is held.</summary>
    Task<IAsyncDisposable?> TryAcquire(string key);
}

public interface ICacheService
{
    Task<T?> Get<T>(string key);
    Task Set<T>(string key, T value, TimeSpan period, bool absolute);
    Task Remove(string key);
    Task<T?> Load<T>(string key, bool refresh, Func<Task<T?>> func, TimeSpan period, bool absolute);
}

public interface ISerializer
{
    string ToString(object obj);
    /// <summary>
    /// The generic overload is for types known at compile time; the one below takes the target Type
    /// at run time.
    /// </summary>
    T? FromString<T>(string data);
    object? FromString(string data, Type type);
}

public interface IFileService
{
    Task<string?> Update(string? oldUrl, string? remoteUrl, string? folder = null, string? fileName = null);
    Task<string?> Update<T>(string? oldUrl, T? file, string? folder = null, string? fileName = null) where T : class;
    void DeleteFolder(string? folder);
    void Delete(string? url);
    List<string> EnumerateFiles(string url);
    string MapPath(string url);
    string GetUrl(string? name, string? folder, string? fileName);
    string? Move(string? oldUrl, string folder);
}

/// <summary>
/// The output formats that Convert accepts.
/// </summary>
public enum ImageTypes
{
    Jpg,
    Png,
    Webp
}

public interface IImageService
{
    /// <summary>
    /// Takes several sizes in one call.
    /// </summary>
    Task<string> Resize(string url, params Size[] sizes);
    Task<string> Convert(string url, int quality, params ImageTypes[] types);
    Task Resize(string path, string dstPath, Size size);
    Task Scale(string srcPath, string dstPath, int maxWidth, int maxHeight, int? quality = null);
    Task<Size> Size(string srcPath);
    Task CreateTiles(string srcPath, string dstPathTempl, int tileWidth, int tileHeight);
    Task Convert(string srcPath, string dstPath, int quality);
    Task<string> Format(string srcPath);
    /// <summary>
    /// Nullable result.
    /// </summary>
    Task<int?> ExifOrientation(string srcPath);
}

public interface IMailService
{
    Task<bool> SendAsync(string to, string subject, string body, bool html = false, List<Models.MailAttachment>? attachments = null);
    Task<bool> SendAsync(Models.MailModel model);
}

public interface IRequestService
{
    /// <summary>
    /// ApiRequest carries StatusCode, Response and Exception properties beside its inputs.
    /// </summary>
    Task<T?> Run<T>(Models.ApiRequest request);
}

public interface ISmsService
{
    Task<bool> SendAsync(string phone, string text);
}
