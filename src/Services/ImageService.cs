/*
 * Produces resized, converted, scaled and tiled images by starting a bundled magick executable as
 * a child process, with that executable's folder as the working directory. Every operation builds
 * a command line and passes it to RunProcess. Operations that write files throw on a failing exit
 * code, while queries parse stdout. The url-based Resize and Convert first expand the url into
 * files through IFileService. They then write one variant per requested size or type and return a
 * pattern string standing for all the variants.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using FENVOZO.Interfaces;
using FENVOZO.Utils;
using Microsoft.Extensions.Logging;

namespace FENVOZO.Infrastructure.Services
{
    public class ImageService : IImageService
    {
        /// <summary>
        /// The folder of the bundled executable, also passed as the temporary-path define so
        /// scratch files stay in this folder.
        /// </summary>
        readonly static string MagickPath = Path.Combine(AppContext.BaseDirectory, "Utils", "ImageMagick");
        readonly static string MagickExe = Path.Combine(MagickPath, "magick.exe");
        private readonly ILogger<ImageService> _logger;
        readonly IFileService _files;

        public ImageService(ILogger<ImageService> logger, IFileService files)
        {
            _logger = logger;
            _files = files;
        }

        public async Task<string> Resize(string url, params Size[] sizes)
        {
            // A url that already holds "*" is returned unchanged, as are a null or empty url and
            // an empty or null size list.
            if (!string.IsNullOrEmpty(url) && sizes?.Any() == true && !url.Contains("*"))
            {
                foreach (var file in _files.EnumerateFiles(url))
                {
                    var ext = file.FileExt();
                    foreach (var size in sizes)
                    {
                        // Inserts the width before the extension, so "a.png" at 200 wide becomes
                        // "a200.png"; the folders of the path stay as they are.
                        var dstPath = Path.ChangeExtension(file, null) + size.Width.ToString() + ext;
                        await Resize(file, dstPath, size);
                    }
                }
                var urlExt = url.FileExt();
                // The width is replaced by "*", so the caller gets one pattern that matches every
                // width variant written above.
                return Path.ChangeExtension(url, null) + "*" + urlExt;
            }
            return url;
        }

        public async Task<string> Convert(string url, int quality, params ImageTypes[] types)
        {
            // Quality outside 0 to 100, no target types, or a url already holding "{ext}" leaves
            // the url unchanged with nothing written.
            if (!string.IsNullOrEmpty(url) && types?.Any() == true && (quality >= 0 && quality <= 100) && !url.Contains("{ext}"))
            {
                foreach (var file in _files.EnumerateFiles(url))
                {
                    foreach (var type in types)
                    {
                        // Each enum member's name is lowercased and used as the new extension
                        // beside the source file.
                        var dstPath = Path.ChangeExtension(file, "." + type.ToString().ToLower());
                        await Convert(file, dstPath, quality);
                    }
                }
                // The "{ext}" placeholder stands for any of the converted extensions.
                return Path.ChangeExtension(url, ".{ext}");
            }
            return url;
        }

        public async Task Resize(string path, string dstPath, Size size)
        {
            // The "^" geometry scales the image until it covers the full box, and the centred
            // -extent then trims it to exactly width by height; areas left uncovered stay
            // transparent.
            await RunProcess($@"""{path}"" -define registry:temporary-path={MagickPath} -background none -resize {size.Width}x{size.Height}^ -gravity center -extent {size.Width}x{size.Height} ""{dstPath}""", true);
        }

        public async Task Scale(string srcPath, string dstPath, int maxWidth, int maxHeight, int? quality = null)
        {
            var optQuality = quality.HasValue ? $"-quality {quality.Value}%" : string.Empty;
            // The ">" geometry only shrinks images larger than the bounds, keeping the aspect
            // ratio. Quality is added only when it is given.
            await RunProcess($@"""{srcPath}"" -define registry:temporary-path={MagickPath} {optQuality} -resize {maxWidth}x{maxHeight}> ""{dstPath}""", true);
        }

        public async Task<Size> Size(string srcPath)
        {
            // The "[0]" suffix reads only the first frame, so multi-frame files still print a
            // single "WxH".
            var size = await RunProcess(@"identify -format ""%[fx:w]x%[fx:h]"" """ + srcPath + "[0]\"");
            var split = size.Split('x', StringSplitOptions.RemoveEmptyEntries);
            // If the output does not split into exactly two parts, for example on empty output
            // after a failure, the result is Size.Empty.
            return split.Length != 2 ? System.Drawing.Size.Empty : new Size(int.Parse(split[0]), int.Parse(split[1]));
        }

        public async Task CreateTiles(string srcPath, string dstPathTempl, int tileWidth, int tileHeight)
        {
            // The template's {0} slot becomes an ImageMagick filename property. That property is
            // filled per tile with column_row indexes: a 256-wide tile at page.x 512 gets column
            // 2.
            dstPathTempl = string.Format(dstPathTempl, "%[filename:tile]");
            await RunProcess
            (
                $@"""{srcPath}"" -crop {tileWidth}x{tileHeight} -set filename:tile ""%[fx:page.x/{tileWidth}]_%[fx:page.y/{tileHeight}]"" +repage +adjoin -strip ""{dstPathTempl}""", true
            );
        }

        public async Task Convert(string srcPath, string dstPath, int quality)
        {
            var ext = Path.GetExtension(dstPath).TrimStart('.');
            // Quality 100 switches on the format's lossless define and omits -quality. Any other
            // value keeps lossless false and passes that percentage.
            var isLossless = quality == 100;
            var optQuality = !isLossless ? $" -quality {quality}%" : string.Empty;
            await RunProcess
            (
                $@"convert ""{srcPath}"" -define registry:temporary-path={MagickPath} -define {ext}:lossless={isLossless}{optQuality} -auto-orient ""{dstPath}""", true
            );
        }

        public async Task<string> Format(string srcPath)
        {
            var type = await RunProcess(@"identify -format ""%m"" """ + srcPath + "[0]\"");
            return type.ToLowerInvariant();
        }

        public async Task<int?> ExifOrientation(string srcPath)
        {
            var value = await RunProcess(@"identify -format ""%[EXIF:Orientation]"" """ + srcPath + "\"");
            // A missing or non-numeric orientation gives null instead of throwing.
            return int.TryParse(value, out var parsed) ? parsed : null;
        }

        private async Task<string> RunProcess(string arguments, bool writes = false)
        {
            using var proc = new System.Diagnostics.Process();
            proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            proc.StartInfo.WorkingDirectory = MagickPath;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.FileName = MagickExe;
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.ErrorDialog = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.Start();
            // Stdout and stderr are drained before waiting so a full pipe cannot block the exit.
            var error = proc.StandardError.ReadToEndAsync();
            var output = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            // A failing exit code is logged; a call that writes a file then throws, and one that
            // reads a value receives whatever stdout held, possibly empty.
            if (proc.ExitCode != 0)
            {
                _logger.LogError("{service} exception.{newLine}{error}", "ImageService", Environment.NewLine, await error);
                // The stderr text becomes the exception message for write operations.
                if (writes) throw new InvalidOperationException(await error);
            }
            return output;
        }
    }
}
