/*
 * Builds a per-image output folder for news thumbnails and delegates the image work to the
 * injected IImageThumbnailProcessor. BuildThumbnailPath turns an absolute image URL into the
 * directory part of its path, with any /user-blob segment dropped. GenerateThumbnailAsync joins
 * that directory to ThumbnailConfiguration.OutputFolder and passes the URL and folder to the
 * processor. On failure it logs and returns an empty list instead of throwing.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using System.Collections.Generic;
using GALREVAN.Portal.ImageCommon;
using GALREVAN.Framework.Images;
using System.IO;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.ImageThumbnailGenerator;
using GALREVAN.FileManagementService.ImageThumbnailGenerator.Implement;
using System;

namespace GALREVAN.News.AdminApis
{
    using NodeImageThumbnailProcessor = GALREVAN.FileManagementService.ImageThumbnailGenerator.Implement.NodeImageThumbnailProcessor;

    public class NewsNodeImageThumbnailProcessorExtend : NewsNodeImageThumbnailProcessor, INodeImageThumbnailProcessor
    {
        /// <summary>
        /// The overrides below use these references to the same dependencies that are also passed
        /// to the base constructor.
        /// </summary>
        private readonly IImageThumbnailProcessor _imageThumbnailProcessor;
        private readonly ThumbnailConfiguration _thumbnailConfiguration;
        private readonly FileSettings _fileSettings;
        private readonly ILogger<NodeImageThumbnailProcessor> _logger;
        public NewsNodeImageThumbnailProcessorExtend(ThumbnailConfiguration thumbnailConfiguration, FileSettings fileSettings, IImageThumbnailProcessor imageThumbnailProcessor, ILogger<NodeImageThumbnailProcessor> logger) : base(thumbnailConfiguration, fileSettings, imageThumbnailProcessor, logger)
        {
            _thumbnailConfiguration = thumbnailConfiguration;
            _fileSettings = fileSettings;
            _logger = logger;
            _imageThumbnailProcessor= imageThumbnailProcessor;
        }
        public override string BuildThumbnailPath(string imgUrl)
        {
            // Throws UriFormatException when imgUrl is not an absolute URL. GenerateThumbnailAsync
            // calls it only for an absolute URL.
            var thumbImgPath = (new Uri(imgUrl)).AbsolutePath;
            if (thumbImgPath.Contains("user-blob"))
            {
                // Replace removes every occurrence of /user-blob. Substring(1) then cuts the
                // leading slash that remains, so the result is a relative path.
                thumbImgPath = thumbImgPath.Replace("/user-blob", "").Substring(1);
            }
            string fullPath = Path.GetDirectoryName(thumbImgPath);

            return fullPath;
        }

        public override async Task<List<string>> GenerateThumbnailAsync(string imgUrl)
        {
            string fullPath = string.Empty;
            // Only an absolute URL yields a relative folder. For anything else the folder stays
            // empty, so thumbnails go straight into the output folder, but the processor still
            // receives the original string.
            var relativePath = Uri.TryCreate(imgUrl, UriKind.Absolute, out _) ? BuildThumbnailPath(imgUrl) : string.Empty;

            // Legacy data gets the output folder with forward slashes turned into the system's
            // separator before the relative path is combined onto it.
            if (imgUrl.Contains("bnb_old_data"))
            {
                if (relativePath.Contains("user-blob"))
                {
                    // Strips a user-blob segment that is still present, using the system
                    // separator, then trims leading separators so the path stays relative to the
                    // output folder.
                    relativePath = relativePath.Replace(Path.DirectorySeparatorChar + "user-blob", "").TrimStart(Path.DirectorySeparatorChar);
                }
                fullPath = Path.Combine(_thumbnailConfiguration.OutputFolder.Replace('/', Path.DirectorySeparatorChar), relativePath);
            }
            else
            {
                fullPath = Path.Combine(_thumbnailConfiguration.OutputFolder, relativePath);
            }

            try
            {
                // An empty URL skips generation and returns an empty list. Any exception from the
                // processor is logged and also becomes an empty list, so callers see a failure the
                // same way as no input.
                if (!string.IsNullOrEmpty(imgUrl))
                {
                    _logger.LogInformation("Generating thumbnail for " + imgUrl + ".");

                    return await _imageThumbnailProcessor.GenerateThumbnailsAsync(imgUrl, fullPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Cannot generate thumb image using image url " + imgUrl + ".");
                return new List<string>();
            }

            return new List<string>();
        }
    }
}
