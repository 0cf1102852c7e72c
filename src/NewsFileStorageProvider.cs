/*
 * Writes an uploaded file's content to disk in a folder derived from the application id, under a
 * name made unique by a millisecond timestamp. It then records type, size, path and URL on the
 * entity's metadata, using the folder and URL helpers of the base FileStorageProvider.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;

namespace GALREVAN.News.Business;

public class NewsFileStorageProvider : FileStorageProvider
{
    private readonly FileSettings _fileSettings;

    public NewsFileStorageProvider(FileSettings fileSettings) : base(fileSettings)
    {
        _fileSettings = fileSettings;
    }

    public override async Task<string> StoreContentAsync(FileEntity fileEntity, Stream stream, RequestUser actor)
    {
        // Only a MemoryStream is checked for emptiness; any other stream type reaches the copy
        // even when it has no content.
        var memoryStream = stream as MemoryStream;
        if (memoryStream != null)
        {
            if (memoryStream.Length <= 0)
            {
                throw new ArgumentException("UploadedFileEmpty");
            }
        }

        fileEntity.FileMetadataObject ??= new FileMetadata();

        fileEntity.FileMetadataObject.FileName ??= fileEntity.Name;

        // Generate folder name && physical file name
        var folderName = GetFolderName(fileEntity.ApplicationId.ToString());
        var absoluteFolderPath = GenerateFolderName(folderName);
         
        // The name is stem + "_" + Unix milliseconds + extension. Both parts come from the
        // metadata FileName after Utils.RemoveVietnameseSign, or from Name when that is blank. For
        // example, "report.pdf" gives "report_<ms>.pdf" when that call leaves it as is.
        var physicalFileName = $"{(string.IsNullOrWhiteSpace(fileEntity.FileMetadataObject?.FileName) ? Path.GetFileNameWithoutExtension(fileEntity.Name) : Path.GetFileNameWithoutExtension(Utils.RemoveVietnameseSign(fileEntity.FileMetadataObject.FileName)))}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}{(string.IsNullOrWhiteSpace(fileEntity.FileMetadataObject?.FileName) ? Path.GetExtension(fileEntity.Name) : Path.GetExtension(Utils.RemoveVietnameseSign(fileEntity.FileMetadataObject.FileName)))}";

        var filePath = Path.Combine(absoluteFolderPath, physicalFileName);

        // Copy content to file system
        await using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
        {
            // Rewinds so content already read by earlier code is still copied whole; a stream that
            // cannot seek throws here.
            stream.Seek(0, SeekOrigin.Begin);
            await stream.CopyToAsync(fileStream);
        }

        // Fill in some metadata
        fileEntity.FileMetadataObject.FileType ??= fileEntity.Type;
        fileEntity.FileMetadataObject.FileSize = stream.Length;
        fileEntity.FileMetadataObject.FilePath = filePath;
        fileEntity.FileMetadataObject.AbsoluteUri = GetAbsoluteFileUrl(filePath);

        // The metadata keeps the URL form, while callers receive the path form from
        // GetAbsoluteFilePath.
        return GetAbsoluteFilePath(filePath);
    }
}
