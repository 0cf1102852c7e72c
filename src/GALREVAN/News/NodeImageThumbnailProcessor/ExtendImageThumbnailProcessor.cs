/*
 * Center-crops and resizes images to every configured ThumbnailProfile and saves each result under
 * ThumbnailConfiguration.OutputFolder. The public URL and file-path entry points load an Image and
 * then call the protected GenerateThumbnailAsync(Image, ...). That method crops on a copy, picks a
 * GIF or JPEG encoder, names the file with BuildThumbnailFileName, works out the target folder and
 * writes the file. Overloads without an outputPath use the configured output folder. Every folder
 * and file path is checked with IsInsideFolder before writing. The batch URL method also saves the
 * downloaded original next to its thumbnails.
 */
using GALREVAN.Framework.Images;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Quantization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace GALREVAN.News.NodeImageThumbnailProcessor
{
    public class ExtendImageThumbnailProcessor : ImageThumbnailProcessor, IImageThumbnailProcessor
    {
        private readonly ThumbnailConfiguration _configuration;
        private readonly FileManagementService.Business.FileSettings _fileSettings;
        /// <summary>
        /// Each download creates a client from this factory and disposes it once the request is
        /// done.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        public ExtendImageThumbnailProcessor(
            ThumbnailConfiguration thumbnailConfiguration,
            FileManagementService.Business.FileSettings fileSettings,
            IHttpClientFactory httpClientFactory
        ) : base(thumbnailConfiguration, httpClientFactory)
        {
            _configuration = thumbnailConfiguration;
            _httpClientFactory = httpClientFactory;
            _fileSettings = fileSettings;
        }

        public virtual Task<List<string>> GenerateThumbnailsAsync(string imageUrl)
        {
            return GenerateThumbnailsAsync(imageUrl, _configuration.OutputFolder);
        }

        /// <summary>
        /// Downloads the bytes once and decodes a single Image that every profile reuses.
        /// Thumbnails are produced in the order of _configuration.Profiles, and the returned paths
        /// follow that order.
        /// </summary>
        public virtual async Task<List<string>> GenerateThumbnailsAsync(string imageUrl, string outputPath)
        {
            using (var client = _httpClientFactory.CreateClient())
            {
                try
                {                    
                    var input = await client.GetByteArrayAsync(imageUrl);
                    using (var image = Image.Load(input))
                    {
                        // Generate Thumbnail
                        var result = new List<string>();
                        foreach (var profile in _configuration.Profiles)
                        {
                            result.Add(await GenerateThumbnailAsync(image, imageUrl, profile, outputPath));
                        }
                        var rootpath = _configuration.OutputFolder;
                        // Segments of outputPath that are also segments of the root are dropped and
                        // the rest appended to the root. For root "C:\out" and "C:\out\news\2020",
                        // "C:" and "out" are dropped, giving "C:\out\news\2020".
                        var outputSegments = outputPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.None);
                        var output = _configuration.OutputFolder;

                        // A segment is dropped if it matches any root segment, wherever it
                        // appears. With root C:\out, the output path C:\out\news\out becomes
                        // C:\out\news, while the relative path news\2020 is appended whole, giving
                        // C:\out\news\2020.
                        foreach (var item in outputSegments.Where(x => !rootpath.Split(Path.DirectorySeparatorChar).Contains(x)))
                        { 
                        
                            output = Path.Combine(output, item);
                        }

                        // The original is saved under its own file name, such as a.jpg, in the
                        // same folder as its thumbnails. That folder is created by the per-profile
                        // step, which computes it the same way, so with no profiles configured
                        // nothing creates it here.
                        var imgSave = Path.Combine(output, Path.GetFileNameWithoutExtension(imageUrl) + Path.GetExtension(imageUrl));
                        if (!IsInsideFolder(_configuration.OutputFolder, imgSave))
                            throw new InvalidOperationException("Image path is outside of the output folder.");
                        // ImageSharp picks the encoder from the extension of imgSave.
                        image.Save(imgSave);
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Every failure is rethrown here as a plain Exception whose message carries
                    // only the original message. This includes HTTP, decoding, path-check and save
                    // failures.
                    throw new Exception($"Error fetching imageurl: {ex.Message}");
                }
            }
        }

        public virtual Task<string> GenerateThumbnailAsync(string imageUrl, ThumbnailProfile profile)
        {
            return GenerateThumbnailAsync(imageUrl, profile, _configuration.OutputFolder);
        }

        /// <summary>
        /// A non-success status throws at EnsureSuccessStatusCode. The media type is compared
        /// exactly and case-sensitively. The output encoder is still chosen from the URL's
        /// extension, not from the content type.
        /// </summary>
        public virtual async Task<string> GenerateThumbnailAsync(string imageUrl, ThumbnailProfile profile, string outputPath)
        {
            using (var client = _httpClientFactory.CreateClient())
            using (var response = await client.GetAsync(imageUrl))
            {
                response.EnsureSuccessStatusCode();

                var contentType = response.Content.Headers.ContentType.MediaType;

                var imageBytes = await response.Content.ReadAsByteArrayAsync();

                // Convert jpg file into png format because image sharp can't check resolution
                if (contentType == "image/jpeg" || contentType == "image/jpg")
                {
                    // The JPEG is decoded, encoded to PNG in memory, and then decoded again below.
                    using (var image = Image.Load(imageBytes))
                    using (var memoryStream = new MemoryStream())
                    {
                        image.Save(memoryStream, new PngEncoder());
                        imageBytes = memoryStream.ToArray();
                    }
                }

                // Generate Thumbnail
                using (var finalImage = Image.Load(imageBytes))
                {
                    return await GenerateThumbnailAsync(finalImage, imageUrl, profile, outputPath);
                }
            }
        }

        public virtual Task<List<string>> GenerateThumbnailsFromPathAsync(string imagePath)
        {
            return GenerateThumbnailsFromPathAsync(imagePath, _configuration.OutputFolder);
        }

        /// <summary>
        /// The disk path is used both for the output file name and for choosing GIF or JPEG output.
        /// </summary>
        public virtual async Task<List<string>> GenerateThumbnailsFromPathAsync(string imagePath, string outputPath)
        {
            using (var image = await Image.LoadAsync(imagePath))
            {
                // Generate Thumbnail
                var result = new List<string>();
                foreach (var profile in _configuration.Profiles)
                {
                    result.Add(await GenerateThumbnailAsync(image, imagePath, profile, outputPath));
                }

                return result;
            }
        }

        public virtual Task<string> GenerateThumbnailFromPathAsync(string imagePath, ThumbnailProfile profile)
        {
            return GenerateThumbnailFromPathAsync(imagePath, profile, _configuration.OutputFolder);
        }

        public virtual async Task<string> GenerateThumbnailFromPathAsync(string imagePath, ThumbnailProfile profile, string outputPath)
        {
            using (var image = await Image.LoadAsync(imagePath))
            {
                // Generate Thumbnail
                return await GenerateThumbnailAsync(image, imagePath, profile, outputPath);
            }
        }
        
        /// <summary>
        /// Clone applies the crop and resize to a copy, so the source image stays intact for the
        /// next profile in the batch loops. Example, wide image: 1000x500 with profile 200x200 has
        /// ratio 1.0 and image ratio 2, so the crop is 500x500 at (250,0), then resized to 200x200.
        /// </summary>
        protected virtual async Task<string> GenerateThumbnailAsync(Image image, string imageUrlOrPath, ThumbnailProfile profile, string outputPath)
        {
            using (var thumb = image.Clone(ctx =>
            {
                var ratio = (double)profile.Width / profile.Height;
                var cropWidth = image.Width;
                var cropHeight = image.Height;

                // Pick cropping option to meet thumbnail ratio
                if ((double)cropWidth / cropHeight > ratio)
                {
                    // Wide image
                    cropHeight = image.Height;
                    cropWidth = (int)(image.Height * ratio);
                }
                else
                {
                    // Tall image
                    cropWidth = image.Width;
                    // Tall example: 400x800 with profile 300x200 has ratio 1.5. cropHeight =
                    // (int)(400/1.5) = 266 and y = (800-266)/2 = 267, and the 400x266 crop is
                    // resized to 300x200.
                    cropHeight = (int)(image.Width / ratio);
                }

                // Center cropping
                int x = (image.Width - cropWidth) / 2;
                int y = (image.Height - cropHeight) / 2;

                ctx.Crop(new Rectangle(x, y, cropWidth, cropHeight));
                ctx.Resize(profile.Width, profile.Height);
            }))
            {

                IImageEncoder encoder;
                // Any extension containing "gif" is written as GIF, using an octree quantizer and
                // one global color table. Everything else is JPEG-encoded at the profile's
                // quality. The file name keeps the source extension whichever encoder is used.
                if (Path.GetExtension(imageUrlOrPath).ToLower().Contains("gif"))
                {
                    encoder = new GifEncoder
                    {
                        Quantizer = new OctreeQuantizer(),
                        ColorTableMode = GifColorTableMode.Global
                    };
                }
                else
                {
                    encoder = new JpegEncoder
                    {
                        Quality = profile.ImageQuality,
                    };
                }

                var fileName = BuildThumbnailFileName(imageUrlOrPath, profile);

                var rootpath = _configuration.OutputFolder;
                var outputSegments = outputPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.None);
                var output = _configuration.OutputFolder;
                // Uses the same segment filtering as the batch URL method. The two must stay in
                // step, because that method saves the original into the folder created here.
                foreach (var item in outputSegments.Where(x => !rootpath.Split(Path.DirectorySeparatorChar).Contains(x)))
                {

                    output = Path.Combine(output, item);
                }

                var fileFullPath = Path.Combine(output, fileName);
                // Both the folder and the full file path must resolve inside the output root. This
                // exception is not wrapped here, but GenerateThumbnailsAsync wraps it like any
                // other failure.
                if (!IsInsideFolder(_configuration.OutputFolder, output) || !IsInsideFolder(_configuration.OutputFolder, fileFullPath))
                    throw new InvalidOperationException("Thumbnail path is outside of the output folder.");

                // CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(output))
                    Directory.CreateDirectory(output);

                try
                {
                    await thumb.SaveAsync(fileFullPath, encoder);
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }

                return fileFullPath;
            }
        }

        /// <summary>
        /// Resolves both paths to full paths, with an empty value treated as the current directory,
        /// and trims trailing separators. The comparison is case-insensitive. The path must equal
        /// the base or start with the base plus a separator, so with base C:\out, C:\out\news\a.jpg
        /// passes, while C:\outside\a.jpg and C:\out\..\x fail.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder));
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path));
            return string.Equals(full, baseFull, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The extension from Path.GetExtension includes its dot, such as .jpg, and is empty when
        /// the source has none.
        /// </summary>
        public virtual string BuildThumbnailFileName(string imageUrlOrPath, ThumbnailProfile profile)
        {
            return BuildThumbnailFileName(imageUrlOrPath, profile, Path.GetExtension(imageUrlOrPath));
        }

        /// <summary>
        /// The extension is appended as given, so it must carry its own leading dot.
        /// </summary>
        public virtual string BuildThumbnailFileName(string imageUrlOrPath, ThumbnailProfile profile, string extension)
        {
            // Example: "a.jpg" with the profile "small" gives "a_small.jpg"; the overload without
            // an extension keeps the original one.
            var imageFileName = Path.GetFileNameWithoutExtension(imageUrlOrPath) + "_" + profile.Name + extension;

            return imageFileName;
        }
    }
}
