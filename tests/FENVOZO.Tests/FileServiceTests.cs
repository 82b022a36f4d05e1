/*
 * Tests file handling and image processing against a real content root in a fresh temporary
 * folder, so each test reads and writes actual files. The constructor builds a small service
 * provider whose host environment points at that folder, and the Files and Images properties
 * resolve services from it on each use. The helpers Write, Read, Upload and Names go through
 * MapPath, so test files land exactly where the services look. The image tests run an external
 * convert program to draw gradients, and that program must be installed at /usr/bin/convert.
 */
using System.Drawing;
using System.Text;
using FENVOZO.Infrastructure.Services;
using FENVOZO.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;

namespace FENVOZO.Tests;

/// <summary>FileService and ImageService over a content root in a temporary folder.</summary>
public class FileServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly ServiceProvider _services;
    private IFileService Files => _services.GetRequiredService<IFileService>();
    private IImageService Images => _services.GetRequiredService<IImageService>();

    public FileServiceTests()
    {
        // MapPath resolves urls under wwwroot, as MapPath_RefusesAPathOutsideTheRoot asserts, so
        // the folder is created up front.
        Directory.CreateDirectory(Path.Combine(_root, "wwwroot"));
        _services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<ISerializer, JsonSerializer>()
            .AddRequestService()
            .AddSingleton<IHostEnvironment>(new HostingEnvironment { ContentRootPath = _root, ContentRootFileProvider = new PhysicalFileProvider(_root) })
            .AddSingleton<IFileService, FileService>()
            .AddSingleton<IImageService, ImageService>()
            .BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        // Recursive, because the tests leave nested folders under wwwroot/files.
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// MapPath only gives the path, so the parent folders are created first; the url is returned so
    /// a call can be used inline.
    /// </summary>
    private string Write(string url, string text = "x")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Files.MapPath(url))!);
        File.WriteAllText(Files.MapPath(url), text);
        return url;
    }

    private string Read(string url) => File.ReadAllText(Files.MapPath(url));

    /// <summary>
    /// FormFile starts with null Headers and reads its ContentType from them, so an empty
    /// dictionary is set. Length counts chars, which match the UTF-8 bytes only for ASCII text.
    /// </summary>
    private static FormFile Upload(string name, string text)
        => new(new MemoryStream(Encoding.UTF8.GetBytes(text)), 0, text.Length, "file", name) { Headers = new HeaderDictionary() };

    /// <summary>
    /// Sorted, so the assertions do not depend on the order in which the file system lists files.
    /// </summary>
    private string[] Names(string folder) => Directory.GetFiles(Files.MapPath($"/files/{folder}")).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public async Task Update_SavesARemoteFileOrAnUpload_AndDeletesTheOldOne()
    {
        await using var server = await LocalServer.Start(app => app.MapGet("/photo.png", () => "remote body"));

        // The query string is expected to be ignored: the file gets 32 hex characters as its name
        // and keeps the .png extension from the path.
        var remote = await Files.Update(null, server.Url + "/photo.png?v=2", "up");
        Assert.Matches("^/files/up/[0-9a-f]{32}\\.png$", remote);
        Assert.Equal("remote body", Read(remote!));

        var uploaded = await Files.Update<IFormFile>(remote, Upload("a.txt", "upload"), "up", "named.txt");
        Assert.Equal("/files/up/named.txt", uploaded);
        // Only named.txt is left, so the file saved from the remote url is expected to be deleted
        // once it is replaced.
        Assert.Equal(["named.txt"], Names("up"));

        // Longer text goes in first, so the next read proves the shorter body replaced the whole
        // file rather than overwriting only its start.
        Write(uploaded!, "much longer old text");
        Assert.Equal(uploaded, await Files.Update(uploaded, server.Url + "/photo.png", "up", "named.txt"));
        Assert.Equal("remote body", Read(uploaded));
        Assert.Equal(uploaded, await Files.Update<IFormFile>(uploaded, Upload("b.txt", "again"), "up", "named.txt"));
        Assert.Equal("again", Read(uploaded));

        // An empty upload and, on the next line, a remote url that answers 404 are both expected
        // to keep and return the old url.
        Assert.Equal(uploaded, await Files.Update<IFormFile>(uploaded, Upload("b.txt", ""), "up"));
        Assert.Equal(uploaded, await Files.Update(uploaded, server.Url + "/missing.png", "up"));
        await Assert.ThrowsAsync<ArgumentException>(() => Files.Update<string>(uploaded, "not a form file", "up"));
    }

    [Fact]
    public void DeleteMoveAndDeleteFolder()
    {
        foreach (var name in new[] { "a.png", "a.jpg", "a200.png", "b.png" })
            Write($"/files/d/{name}");

        // The {ext} placeholder matches a.png and a.jpg but not a200.png.
        Files.Delete("/files/d/a.{ext}");
        Assert.Equal(["a200.png", "b.png"], Names("d"));
        Files.Delete("/files/d/a*.png");
        // Without its leading slash the url is expected to delete nothing, so b.png remains.
        Files.Delete("files/d/b.png");
        Assert.Equal(["b.png"], Names("d"));

        Assert.Equal("/files/moved/b.png", Files.Move("/files/d/b.png", "moved"));
        Assert.Equal(["b.png"], Names("moved"));
        // Moving into the folder the file is already in gives back the same url.
        Assert.Equal("/files/moved/b.png", Files.Move("/files/moved/b.png", "moved"));

        Files.DeleteFolder("d");
        Assert.False(Directory.Exists(Files.MapPath("/files/d")));
    }

    [Fact]
    public void MapPath_RefusesAPathOutsideTheRoot()
    {
        File.WriteAllText(Path.Combine(_root, "secret.txt"), "s");

        Assert.Equal(Path.Combine(_root, "wwwroot", "files", "a.txt"), Files.MapPath("/files/a.txt"));
        // Urls that climb out of the root map to an empty string, and Delete then leaves the file
        // outside the root untouched.
        Assert.Equal(string.Empty, Files.MapPath("/../secret.txt"));
        Assert.Equal(string.Empty, Files.MapPath("/../../etc/passwd"));
        Files.Delete("/../secret.txt");
        Assert.True(File.Exists(Path.Combine(_root, "secret.txt")));
    }

    private async Task<string> Image(string url, string size = "400x200")
    {
        // Write creates the folder first, then convert overwrites the placeholder with a
        // red-to-blue gradient of the given size.
        Write(url);
        using var process = System.Diagnostics.Process.Start("/usr/bin/convert", $"-size {size} gradient:red-blue {Files.MapPath(url)}");
        await process.WaitForExitAsync();
        return Files.MapPath(url);
    }

    [Fact]
    public async Task ImageService_ResizeConvertAndFormat()
    {
        var png = await Image("/files/img/a.png");

        // The returned pattern covers every size; each output is named after its width, so 200x100
        // gives a200.png and 50x50 gives a50.png.
        Assert.Equal("/files/img/a*.png", await Images.Resize("/files/img/a.png", new Size(200, 100), new Size(50, 50)));
        Assert.Equal(new Size(200, 100), await Images.Size(png.Replace(".png", "200.png")));
        Assert.Equal(new Size(50, 50), await Images.Size(png.Replace(".png", "50.png")));

        Assert.Equal("/files/img/a.{ext}", await Images.Convert("/files/img/a.png", 80, ImageTypes.Jpg, ImageTypes.Webp));
        Assert.Equal("jpeg", await Images.Format(png.Replace(".png", ".jpg")));
        Assert.Equal("webp", await Images.Format(png.Replace(".png", ".webp")));
        // Quality 100 is expected to give a lossless WebP.
        await Images.Convert(png, png.Replace(".png", "-lossless.webp"), 100);
        // In the RIFF container of WebP, bytes 12 to 15 name the first chunk: "VP8 " for lossy
        // data and "VP8L" for lossless.
        Assert.Equal(["VP8 ", "VP8L"], new[] { ".webp", "-lossless.webp" }.Select(x => Encoding.ASCII.GetString(File.ReadAllBytes(png.Replace(".png", x))[12..16])));
        // Quality 101 is expected to produce nothing new and return the png url.
        Assert.Equal("/files/img/a.png", await Images.Convert("/files/img/a.png", 101, ImageTypes.Jpg));

        Write("/files/bad/c.png", "not an image");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Images.Resize("/files/bad/c.png", new Size(10, 10)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Images.Convert("/files/bad/c.png", 80, ImageTypes.Jpg));
        // Both failures leave the folder holding only the bad source file.
        Assert.Equal(["c.png"], Names("bad"));
    }

    [Fact]
    public async Task ImageService_ScaleTilesAndExifOrientation()
    {
        var jpg = await Image("/files/img/b.jpg");
        var dir = Path.GetDirectoryName(jpg)!;

        // Scaling keeps the aspect ratio: 400x200 into a 100x100 box uses the smaller factor of
        // 0.25 and gives 100x50.
        await Images.Scale(jpg, Path.Combine(dir, "small.jpg"), 100, 100, 70);
        Assert.Equal(new Size(100, 50), await Images.Size(Path.Combine(dir, "small.jpg")));
        // A box larger than the image does not enlarge it, so the result stays 400x200.
        await Images.Scale(jpg, Path.Combine(dir, "same.jpg"), 1000, 1000);
        Assert.Equal(new Size(400, 200), await Images.Size(Path.Combine(dir, "same.jpg")));

        // 200x100 tiles split the 400x200 image into a 2 by 2 grid, and {0} becomes two indices
        // joined by an underscore.
        await Images.CreateTiles(jpg, Path.Combine(dir, "tile_{0}.jpg"), 200, 100);
        Assert.Equal(["tile_0_0.jpg", "tile_0_1.jpg", "tile_1_0.jpg", "tile_1_1.jpg"], Names("img").Where(x => x.StartsWith("tile_")));

        // The generated gradient has no EXIF data, so no orientation is found.
        Assert.Null(await Images.ExifOrientation(jpg));
        Assert.Equal(Size.Empty, await Images.Size(Path.Combine(dir, "missing.jpg")));
    }
}
