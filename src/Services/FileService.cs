/*
 * Stores files under a root folder of the content root ("/wwwroot" unless another is passed) and
 * returns relative urls that begin with "/files/". Files come either from a remote url, fetched
 * with the "RequestService" HTTP client, or from an uploaded IFormFile. Both Update methods write
 * the new file before deleting the old one, and on any exception they log it and return the old
 * url. Every url passes through MapPath, which yields an empty string for paths outside the root,
 * so file calls on such a path fail.
 */
using FENVOZO.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FENVOZO.Infrastructure.Services;

/// <summary>
/// Сервис работы с файлами
/// </summary>
public class FileService(IHttpClientFactory clientFactory, IHostEnvironment env, ILogger<FileService> logger, string? sourceRoot = null) : Interfaces.IFileService
{
  public const string WebRoot = "/wwwroot";
  public const string FolderFiles = "/files/";
  /// <summary>
  /// Prefix added to every url in MapPath; it also defines the root that IsInRoot checks against.
  /// </summary>
  private readonly string _sourceRoot = sourceRoot ?? WebRoot;

  #region Update
  public async Task<string?> Update(string? oldUrl, string? remoteUrl, string? folder = null, string? fileName = null)
  {
    if (string.IsNullOrEmpty(remoteUrl)) return oldUrl;

    var http = clientFactory.CreateClient("RequestService");

    try
    {
      // GetUrl creates the target folder; without fileName it builds a new GUID name plus FileExt
      // of the remote url.
      var url = GetUrl(remoteUrl, folder, fileName);
      using var stream = await http.GetStreamAsync(remoteUrl);
      await using var fileStream = new FileStream(MapPath(url), FileMode.Create);
      await stream.CopyToAsync(fileStream);
      // Deleting only when the urls differ matters because, with an equal url, the file was just
      // overwritten in place and deleting it would remove the new content.
      if (oldUrl != url) Delete(oldUrl);
      return url;
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "FileService exception");
      return oldUrl;
    }
  }

  /// <summary>
  /// Сохранить с проверкой содержимого
  /// </summary>
  /// <param name="oldUrl"></param>
  /// <param name="file"></param>
  /// <param name="folder"></param>
  /// <param name="fileName"></param>
  /// <returns>Относительный путь, с '/' вначале</returns>
  public async Task<string?> Update<T>(string? oldUrl, T? file, string? folder = null, string? fileName = null) where T : class
  {
    if (!typeof(IFormFile).IsAssignableFrom(typeof(T))) throw new ArgumentException("'file' param must be IFormFile", nameof(file));

    // A null or zero-length upload keeps the old url. The type check above runs first, so a wrong
    // T throws even when file is null.
    if (file is not IFormFile formFile || formFile.Length == 0) return oldUrl;

    try
    {
      var url = GetUrl(formFile.FileName, folder, fileName);

      using (var fileStream = new FileStream(MapPath(url), FileMode.Create))
        await formFile.CopyToAsync(fileStream);

      if (oldUrl != url) Delete(oldUrl);

      return url;
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "FileService exception");
      return oldUrl;
    }
  }
  #endregion

  #region Delete
  /// <summary>
  /// Удалить папку
  /// </summary>
  /// <param name="folder"></param>
  public void DeleteFolder(string? folder)
  {
    // An empty folder yields null, so nothing is deleted rather than the whole "/files/"
    // directory.
    var folderPath = !string.IsNullOrEmpty(folder) ? MapPath(FolderFiles + folder) : null;

    if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
      Directory.Delete(folderPath, true);
  }

  /// <summary>
  /// Удалить файл
  /// </summary>
  /// <param name="url"> Содержит '*' для указания расширения и '{ext}' для указания его текущего расширения</param>
  public void Delete(string? url)
  {
    // Only urls rooted with "/" or "~/" are deleted; any other value is ignored.
    if (string.IsNullOrEmpty(url) || !url.StartsWith('/') && !url.StartsWith("~/")) return;

    foreach (var file in EnumerateFiles(url))
      File.Delete(file);
  }
  #endregion

  #region Support
  public List<string> EnumerateFiles(string url)
  {
    // Splits at the last slash: "/files/a/img.{ext}" gives dir "/files/a" and pattern "img.*".
    var keySeparator = url.LastIndexOf('/');

    if (keySeparator < 0) return [];

    var dir = MapPath(url[..keySeparator].TrimStart('~'));

    if (string.IsNullOrEmpty(dir)) return [];

    var pattern = url.Length + 1 <= keySeparator ? string.Empty : url[(keySeparator + 1)..].Replace("{ext}", "*");

    // Matches outside the root are dropped.
    return new DirectoryInfo(dir).EnumerateFiles(pattern).Select(x => x.FullName).Where(IsInRoot).ToList();
  }

  public string MapPath(string url)
  {
    // PhysicalPath is null when the provider has no physical file.
    var path = env.ContentRootFileProvider.GetFileInfo(_sourceRoot + url).PhysicalPath;

    return path != null && IsInRoot(path) ? path : string.Empty;
  }

  private bool IsInRoot(string path)
  {
    if (string.IsNullOrEmpty(path)) return false;

    // Falls back to ContentRootPath when the source root has no physical path.
    var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(env.ContentRootFileProvider.GetFileInfo(_sourceRoot).PhysicalPath ?? env.ContentRootPath));
    // The trailing separator stops a sibling such as ".../wwwroot2" from counting as inside
    // ".../wwwroot".
    var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
    var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    return full == root || full.StartsWith(prefix, StringComparison.Ordinal);
  }

  public string GetUrl(string? name, string? folder, string? fileName)
  {
    // Backslashes are normalised: folder "a\b" gives "/files/a/b/".
    var url = string.IsNullOrEmpty(folder) ? FolderFiles : FolderFiles + folder.Replace('\\', '/') + "/";
    var serverFolder = MapPath(url);

    if (!Directory.Exists(serverFolder))
      Directory.CreateDirectory(serverFolder);

    url += string.IsNullOrEmpty(fileName)
      ? Guid.NewGuid().ToString("N") + name?.FileExt()
      : fileName;

    return url;
  }

  public string? Move(string? oldUrl, string folder)
  {
    if (string.IsNullOrEmpty(oldUrl)) return oldUrl;

    var oldPath = MapPath(oldUrl);
    // The file keeps its name in the new folder.
    var name = oldPath.Split('\\', '/').Last();

    var result = GetUrl(null, folder, name);
    var newPath = MapPath(result);

    var oldPathValid = File.Exists(oldPath);
    // Exactly one of the two files must exist. If only the new one exists, the file was already
    // moved, so the new url is returned without moving anything.
    if (oldPathValid == File.Exists(newPath)) // только либо старый, либо новый файл должен существовать
    {
      logger.LogError("Error processing files: old - {oldPath}, new - {newPath}", oldPath, newPath);
      return oldUrl;
    }

    if (oldPathValid) File.Move(oldPath, newPath);

    return result;
  }
  #endregion
}
