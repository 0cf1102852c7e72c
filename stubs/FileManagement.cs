// Stand-in for the GALREVAN platform (GALREVAN.FileManagementService, GALREVAN.Framework.Images,
// GALREVAN.Portal.ImageCommon): folder nodes, files on disk and image thumbnails, small and in
// memory. Not the platform's code; see README.md.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.Models.NodeBases;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Images;

namespace GALREVAN.FileManagementService.Entities
{
    public class NodeEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public List<string> LabelsObjs { get; set; }
        public List<MetaField> MetadataObj { get; set; } = new List<MetaField>();
        public Guid? CreatedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
    }

    public class FileMetadata
    {
        public string FileName { get; set; }
        public string FileType { get; set; }
        public long FileSize { get; set; }
        public string Type { get; set; }
        public string FilePath { get; set; }
        public string AbsoluteUri { get; set; }
    }

    public class FileEntity : NodeEntity
    {
        public Guid? ObjectId { get; set; }
        public Guid OwnerId { get; set; }
        public NodeTypeEnum NodeTypeObj { get; set; }
        public FileMetadata FileMetadataObject { get; set; }
        public string MetaContentType { get; set; }
        public string MetadataContentJson { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Entities.Enums
{
    public enum NodeTypeEnum
    {
        Folder,
        File,
        Image
    }
}

namespace GALREVAN.FileManagementService.Models
{
    public class NodeFullResponseModel : NodeEntity
    {
    }

    public class NodeQueryModel
    {
        public Guid? ParentId { get; set; }
        public string Type { get; set; }
        public List<string> Codes { get; set; }
        public int? PageSize { get; set; }
    }

    public class FileUploadRequestBase
    {
        public Guid? ObjectId { get; set; }
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public string MetaContentType { get; set; }
        public string MetaContent { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Models.NodeBases
{
    public class NodeCreateIfNotExistRequestModel
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public List<string> LabelsObjs { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Common
{
    public enum FileTypeEnum
    {
        Image,
        Document,
        Other
    }

    public static class FileUtils
    {
        public static FileTypeEnum GetFileType(string fileName)
        {
            return Path.GetExtension(fileName).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp" or ".bmp" => FileTypeEnum.Image,
                ".pdf" or ".doc" or ".docx" or ".xls" or ".xlsx" or ".txt" => FileTypeEnum.Document,
                _ => FileTypeEnum.Other
            };
        }

        /// <summary>Drops characters a file system refuses and turns spaces into dashes.</summary>
        public static string BeautifyFileName(string fileName)
        {
            var name = new string(fileName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
            return name.Trim().Replace(' ', '-');
        }
    }
}

namespace GALREVAN.FileManagementService.Business.Nodes.Interceptors
{
    public interface INodeBeforeSavedInterceptor { }
    public interface INodeAfterSavedInterceptor { }
    public interface INodeAfterDeletedInterceptor { }
    public interface INodeBeforeDeletedInterceptor { }
}

namespace GALREVAN.FileManagementService.Business.Permissions
{
    public interface IPermissionValidatorResolver { }

    public class PermissionValidatorResolver : IPermissionValidatorResolver { }
}

namespace GALREVAN.FileManagementService.StorageProviders.Business
{
    using GALREVAN.FileManagementService.Business;

    public interface IFileStorageProvider
    {
        Task<string> StoreContentAsync(FileEntity fileEntity, Stream stream, RequestUser actor);
    }

    /// <summary>Writes files under FileSettings.StorageFolder/{applicationId}.</summary>
    public class FileStorageProvider : IFileStorageProvider
    {
        private readonly FileSettings _fileSettings;

        public FileStorageProvider(FileSettings fileSettings)
        {
            _fileSettings = fileSettings;
        }

        public virtual async Task<string> StoreContentAsync(FileEntity fileEntity, Stream stream, RequestUser actor)
        {
            var folder = GenerateFolderName(GetFolderName(fileEntity.ApplicationId.ToString()));
            var filePath = Path.Combine(folder, Guid.NewGuid() + Path.GetExtension(fileEntity.Name));
            await using (var fileStream = File.Create(filePath))
            {
                stream.Seek(0, SeekOrigin.Begin);
                await stream.CopyToAsync(fileStream);
            }
            return GetAbsoluteFilePath(filePath);
        }

        protected string GetFolderName(string applicationId) => applicationId;

        protected string GenerateFolderName(string folderName)
        {
            var folder = Path.GetFullPath(Path.Combine(_fileSettings.StorageFolder, folderName));
            Directory.CreateDirectory(folder);
            return folder;
        }

        protected string GetAbsoluteFilePath(string filePath) => Path.GetFullPath(filePath);

        protected string GetAbsoluteFileUrl(string filePath)
        {
            var relative = Path.GetRelativePath(Path.GetFullPath(_fileSettings.StorageFolder), filePath).Replace('\\', '/');
            return _fileSettings.BaseUrl.TrimEnd('/') + "/" + relative;
        }
    }
}

namespace GALREVAN.FileManagementService.Business
{
    public class FileSettings
    {
        public string StorageFolder { get; set; } = "storage";
        public string BaseUrl { get; set; } = "/files";
    }

    public interface IWorkContentService { }

    public class WorkContentService : IWorkContentService { }

    public interface INodeRepository
    {
        Task<NodeEntity> FindAsync(Guid applicationId, Guid id);
        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId);
        Task SaveAsync(NodeEntity node);
    }

    /// <summary>Nodes per application, keyed by id.</summary>
    public class InMemoryNodeRepository : INodeRepository
    {
        private readonly ConcurrentDictionary<(Guid, Guid), NodeEntity> _nodes = new();

        public Task<NodeEntity> FindAsync(Guid applicationId, Guid id)
        {
            _nodes.TryGetValue((applicationId, id), out var node);
            return Task.FromResult(node?.AutoMap<NodeEntity, NodeEntity>());
        }

        public Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId)
        {
            return Task.FromResult<IEnumerable<NodeEntity>>(_nodes.Values.Where(x => x.ApplicationId == applicationId)
                .OrderBy(x => x.CreatedOnDate).Select(x => x.AutoMap<NodeEntity, NodeEntity>()).ToList());
        }

        public Task SaveAsync(NodeEntity node)
        {
            _nodes[(node.ApplicationId, node.Id)] = node.AutoMap<NodeEntity, NodeEntity>();
            return Task.CompletedTask;
        }
    }

    public interface IFileRepository
    {
        Task SaveAsync(FileEntity file);
    }

    public class InMemoryFileRepository : IFileRepository
    {
        private readonly ConcurrentDictionary<(Guid, Guid), FileEntity> _files = new();

        public Task SaveAsync(FileEntity file)
        {
            _files[(file.ApplicationId, file.Id)] = file;
            return Task.CompletedTask;
        }
    }

    public static class NodeUtils
    {
        public static NodeEntity CreateDefaultNode(Guid applicationId, Guid id, string code, string name, Guid userId)
        {
            return new NodeEntity
            {
                Id = id,
                ApplicationId = applicationId,
                Code = code,
                Name = name,
                Type = "folder",
                CreatedByUserId = userId,
                CreatedOnDate = DateTime.UtcNow
            };
        }

        public static NodeEntity CreateDefaultNode(Guid applicationId, Guid id, Guid parentId, string code, string name, Guid userId)
        {
            var node = CreateDefaultNode(applicationId, id, code, name, userId);
            node.ParentId = parentId;
            return node;
        }
    }

    public interface INodeService
    {
        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query);
        Task<NodeFullResponseModel?> FindByCodeAsync(Guid applicationId, string code);
        Task<NodeFullResponseModel?> CreateNodeByCodeIfNotExist(Guid applicationId, NodeCreateIfNotExistRequestModel model, RequestUser actor);
    }

    public class NodeService : INodeService
    {
        private readonly INodeRepository _nodeRepository;

        public NodeService(FileSettings fileSettings, INodeRepository nodeRepository, IWorkContentService workContentService,
            IFileRepository fileRepository, IPermissionValidatorResolver permissionValidatorResolver,
            IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors,
            IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors,
            IEnumerable<INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors,
            IEnumerable<INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors)
        {
            _nodeRepository = nodeRepository;
        }

        /// <summary>Filters on parent, type and codes, in creation order, then takes PageSize.</summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query)
        {
            var nodes = (await _nodeRepository.ListAllAsync(applicationId))
                .Where(x => query.ParentId == null || x.ParentId == query.ParentId)
                .Where(x => string.IsNullOrEmpty(query.Type) || x.Type == query.Type)
                .Where(x => query.Codes == null || query.Codes.Contains(x.Code));
            return (query.PageSize.HasValue ? nodes.Take(query.PageSize.Value) : nodes).ToList();
        }

        public virtual async Task<NodeFullResponseModel?> FindAsync(Guid applicationId, Guid id)
        {
            return (await _nodeRepository.FindAsync(applicationId, id))?.AutoMap<NodeEntity, NodeFullResponseModel>();
        }

        public virtual async Task<NodeFullResponseModel?> FindByCodeAsync(Guid applicationId, string code)
        {
            return (await _nodeRepository.ListAllAsync(applicationId)).FirstOrDefault(x => x.Code == code)
                ?.AutoMap<NodeEntity, NodeFullResponseModel>();
        }

        public virtual async Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity node, RequestUser actor)
        {
            node.ApplicationId = applicationId;
            node.CreatedOnDate ??= DateTime.UtcNow;
            await _nodeRepository.SaveAsync(node);
            return node.AutoMap<NodeEntity, NodeFullResponseModel>();
        }

        /// <summary>Creates a folder with the code at the root when none has it.</summary>
        public virtual async Task<NodeFullResponseModel?> CreateNodeByCodeIfNotExist(Guid applicationId, NodeCreateIfNotExistRequestModel model, RequestUser actor)
        {
            var node = await FindByCodeAsync(applicationId, model.Code);
            if (node != null)
                return node;
            var created = NodeUtils.CreateDefaultNode(applicationId, Guid.NewGuid(), model.Code, model.Code, actor.UserId);
            created.Description = model.Description;
            return await SaveAsync(applicationId, created, actor);
        }
    }

    public interface IFileValidator
    {
        Task ValidFile(IFormFile file);
    }

    /// <summary>Accepts only content that ImageSharp recognises as an image.</summary>
    public class ImageFileValidator : IFileValidator
    {
        public Task ValidFile(IFormFile file)
        {
            using var stream = file.OpenReadStream();
            if (file.Length <= 0 || Image.DetectFormat(stream) == null)
                throw new ArgumentException("InvalidFileContent");
            return Task.CompletedTask;
        }
    }

    public interface IFileService
    {
        Task<FileEntity> CreateAsync(Guid applicationId, FileEntity file, IFormFile content, RequestUser actor);
    }

    /// <summary>Stores the content through the registered storage provider, then the record.</summary>
    public class FileService : IFileService
    {
        private readonly IFileStorageProvider _storageProvider;
        private readonly IFileRepository _fileRepository;

        public FileService(IFileStorageProvider storageProvider, IFileRepository fileRepository)
        {
            _storageProvider = storageProvider;
            _fileRepository = fileRepository;
        }

        public async Task<FileEntity> CreateAsync(Guid applicationId, FileEntity file, IFormFile content, RequestUser actor)
        {
            var stream = new MemoryStream();
            await content.CopyToAsync(stream);
            file.ApplicationId = applicationId;
            await _storageProvider.StoreContentAsync(file, stream, actor);
            file.CreatedOnDate = DateTime.UtcNow;
            await _fileRepository.SaveAsync(file);
            return file;
        }
    }
}

namespace GALREVAN.Framework.Images
{
    public class ThumbnailProfile
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int ImageQuality { get; set; } = 80;
    }

    public class ThumbnailConfiguration
    {
        public string OutputFolder { get; set; } = "thumbnails";
        public List<ThumbnailProfile> Profiles { get; set; } = new List<ThumbnailProfile>();
    }

    public interface IImageThumbnailProcessor
    {
        Task<List<string>> GenerateThumbnailsAsync(string imageUrl, string outputPath);
    }

    /// <summary>Resizes the downloaded image to each profile's size (no cropping).</summary>
    public class ImageThumbnailProcessor : IImageThumbnailProcessor
    {
        private readonly ThumbnailConfiguration _configuration;
        private readonly IHttpClientFactory _httpClientFactory;

        public ImageThumbnailProcessor(ThumbnailConfiguration configuration, IHttpClientFactory httpClientFactory)
        {
            _configuration = configuration;
            _httpClientFactory = httpClientFactory;
        }

        public virtual async Task<List<string>> GenerateThumbnailsAsync(string imageUrl, string outputPath)
        {
            using var client = _httpClientFactory.CreateClient();
            using var image = Image.Load(await client.GetByteArrayAsync(imageUrl));
            Directory.CreateDirectory(outputPath);
            var result = new List<string>();
            foreach (var profile in _configuration.Profiles)
            {
                using var thumb = image.Clone(x => x.Resize(profile.Width, profile.Height));
                var path = Path.Combine(outputPath, Path.GetFileNameWithoutExtension(imageUrl) + "_" + profile.Name + Path.GetExtension(imageUrl));
                await thumb.SaveAsync(path);
                result.Add(path);
            }
            return result;
        }
    }
}

namespace GALREVAN.FileManagementService.ImageThumbnailGenerator
{
    public interface INodeImageThumbnailProcessor
    {
        Task<List<string>> GenerateThumbnailAsync(string imgUrl);
    }
}

namespace GALREVAN.FileManagementService.ImageThumbnailGenerator.Implement
{
    using GALREVAN.FileManagementService.Business;

    /// <summary>Makes the thumbnails of an image under the output folder, mirroring its URL path.</summary>
    public class NodeImageThumbnailProcessor : INodeImageThumbnailProcessor
    {
        private readonly ThumbnailConfiguration _thumbnailConfiguration;
        private readonly IImageThumbnailProcessor _imageThumbnailProcessor;

        public NodeImageThumbnailProcessor(ThumbnailConfiguration thumbnailConfiguration, FileSettings fileSettings,
            IImageThumbnailProcessor imageThumbnailProcessor, ILogger<NodeImageThumbnailProcessor> logger)
        {
            _thumbnailConfiguration = thumbnailConfiguration;
            _imageThumbnailProcessor = imageThumbnailProcessor;
        }

        public virtual string BuildThumbnailPath(string imgUrl)
        {
            return Path.GetDirectoryName(new Uri(imgUrl).AbsolutePath.TrimStart('/')) ?? string.Empty;
        }

        public virtual Task<List<string>> GenerateThumbnailAsync(string imgUrl)
        {
            return _imageThumbnailProcessor.GenerateThumbnailsAsync(imgUrl,
                Path.Combine(_thumbnailConfiguration.OutputFolder, BuildThumbnailPath(imgUrl)));
        }
    }
}

namespace GALREVAN.Portal.ImageCommon
{
    using GALREVAN.FileManagementService.Business;
    using GALREVAN.FileManagementService.ImageThumbnailGenerator.Implement;

    public class NewsNodeImageThumbnailProcessor : NodeImageThumbnailProcessor
    {
        public NewsNodeImageThumbnailProcessor(ThumbnailConfiguration thumbnailConfiguration, FileSettings fileSettings,
            IImageThumbnailProcessor imageThumbnailProcessor, ILogger<NodeImageThumbnailProcessor> logger)
            : base(thumbnailConfiguration, fileSettings, imageThumbnailProcessor, logger)
        {
        }
    }
}
