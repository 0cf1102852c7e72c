/*
 * Downloads an image from an absolute http or https URL and stores it as a file under a folder
 * node chosen by code. SaveImage checks the URL and fetches the bytes through a shared HttpClient.
 * That client's connect callback resolves the host itself and opens a socket only to an address
 * that IsPublicAddress accepts. The bytes are wrapped as an IFormFile, passed to the file
 * validator, and then handed to SaveFilesAsync. SaveFilesAsync makes sure the folder node exists,
 * fills a FileEntity from the request's FileData plus file metadata, and passes both to the file
 * service.
 */
using Microsoft.AspNetCore.Http;

using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.Models.NodeBases;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace GALREVAN.News.Business
{
    public class ArticleCrawlImageService : IArticleCrawlImageService
    {
        private readonly IFileValidator _fileValidator;
        private readonly IFileService _fileService;
        private readonly INodeService _nodeService;
        /// <summary>
        /// One client is shared by all instances. Because UseProxy is off, the callback's
        /// DnsEndPoint is the image host itself rather than a proxy, so the address check applies
        /// to the host actually contacted, on every new connection.
        /// </summary>
        private static readonly HttpClient ImageHttpClient = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectCallback = ConnectToPublicAddressAsync
        });
        public ArticleCrawlImageService(IFileValidator fileValidator,
                                        IFileService fileService,
                                        INodeService nodeService)
        {
            _fileValidator = fileValidator;
            _fileService = fileService;
            _nodeService = nodeService;

        }
        public async Task<FileEntity?> SaveImage(Models.CrawlImageRequestModel model, Guid appId, RequestUser actor)
        {
            string? imageUrl = model.ImageUrl;
            // A null or empty URL returns null without any request being made.
            if (!string.IsNullOrEmpty(imageUrl))
            {
                // Relative URLs and schemes other than http and https are rejected before any
                // network access.
                if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var imageUri)
                    || (imageUri.Scheme != Uri.UriSchemeHttp && imageUri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new ArgumentException("Image URL must be an absolute http or https address.", nameof(model));
                }

                // Tải dữ liệu từ URL
                var imageBytes = await ImageHttpClient.GetByteArrayAsync(imageUri);
                // The name always ends in ".jpg" whatever the downloaded content is. The random
                // Guid keeps names from colliding.
                var fileName = "outside_image_" + Guid.NewGuid().ToString() + ".jpg";
                var file = ConvertToIFormFile(imageBytes, fileName);
                // Validation is awaited before SaveFilesAsync, so no node or file is created until
                // it completes.
                await _fileValidator.ValidFile(file);
                return await SaveFilesAsync(file, appId, actor, model);
            }
            return null;
        }
        private static async ValueTask<Stream> ConnectToPublicAddressAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
        {
            // Every address for the host is resolved, and the first one IsPublicAddress accepts is
            // used; the rest are ignored. For example, if the first result starts with byte 10 and
            // the second is public, the connection goes to the second. If none is accepted, the
            // request fails with HttpRequestException.
            var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken);
            var address = addresses.FirstOrDefault(IsPublicAddress);
            if (address == null)
            {
                throw new HttpRequestException("Image host does not resolve to a public address.");
            }
            // If the connect fails, the socket is disposed here. On success the NetworkStream
            // takes ownership and closes the socket with it.
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        private static bool IsPublicAddress(IPAddress address)
        {
            // IPv4-mapped IPv6 addresses are checked as plain IPv4, so the mapped form of a
            // loopback or private address is rejected too.
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }
            if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)
                || address.Equals(IPAddress.None) || address.Equals(IPAddress.IPv6None))
            {
                return false;
            }
            var b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // The mask 0xFE keeps the top seven bits, so a first byte of 0xFC or 0xFD is
                // treated as not public, along with link-local, site-local and multicast
                // addresses.
                return !(address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast || (b[0] & 0xFE) == 0xFC);
            }
            // Traced by bytes: a first byte of 0, 10 or 127, or 224 and above, is rejected. So is
            // 172 with a second byte from 16 to 31 (172.31 is rejected, 172.32 passes), as are
            // 192.168, 169.254, and 100 with a second byte from 64 to 127.
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127));
        }
        IFormFile ConvertToIFormFile(byte[] fileBytes, string fileName)
        {
            // The stream is not disposed here and lives as long as the FormFile does. The form
            // file covers the whole array from offset 0, and its field name is the fixed "name".
            var stream = new MemoryStream(fileBytes);

            // Tạo đối tượng IFormFile
            return new FormFile(stream, 0, fileBytes.Length, "name", fileName)
            {
                Headers = new HeaderDictionary(),
                ContentDisposition = $"form-data; filename=\"{fileName}\"",
                ContentType = "application/octet-stream"
            };
        }
        private async Task<FileEntity> SaveFilesAsync(IFormFile file, Guid applicationId, RequestUser user, Models.CrawlImageRequestModel crawlModel)
        {
            // FileData is the request's own object, and ObjectId and ParentId below are written
            // onto it, so the mapping afterwards picks up the folder node's id.
            var model = crawlModel.FileData;
            NodeCreateIfNotExistRequestModel nodeCreateIfNotExistRequestModel = new NodeCreateIfNotExistRequestModel
            {
                Code = crawlModel.FolderCode
            };
            // The node is looked up by code only when the create call returns something. Otherwise
            // FileData keeps whatever ObjectId and ParentId the request carried.
            var createNodeIfNotExist = await _nodeService.CreateNodeByCodeIfNotExist(applicationId, nodeCreateIfNotExistRequestModel, user);
            if (createNodeIfNotExist != null)
            {
                var node = await _nodeService.FindByCodeAsync(applicationId, crawlModel.FolderCode);
                if (node != null)
                {
                    model.ObjectId = node.Id;
                    model.ParentId = node.Id;
                }
            }
            var obj = AutoMapperUtils.AutoMap<FileUploadRequestBase, FileEntity>(model);
            obj.Id = Guid.NewGuid();
            // The generated name has no "/", so LastIndexOf returns -1, Substring(0) keeps the
            // whole name, and "outside_image_<guid>.jpg" is used unless FileData.Name is set.
            obj.Name = string.IsNullOrWhiteSpace(model.Name) ? file.FileName.Substring(file.FileName.LastIndexOf("/") + 1) : model.Name;
            obj.Type = FileUtils.GetFileType(file.FileName).ToString();
            obj.FileMetadataObject = new FileMetadata
            {
                FileName = FileUtils.BeautifyFileName(file.FileName),
                FileType = file.ContentType,
                FileSize = file.Length,
                Type = "image"
            };
            obj.ApplicationId = applicationId;
            obj.OwnerId = user.UserId;
            obj.NodeTypeObj = NodeTypeEnum.Image;

            // The mapped ObjectId is overridden only by a value that is present and not
            // Guid.Empty.
            if (model.ObjectId.HasValue)
            {
                if (model.ObjectId.Value != Guid.Empty)
                {
                    obj.ObjectId = model.ObjectId.Value;
                }

            }

            if (!string.IsNullOrEmpty(model.MetaContentType))
            {
                obj.MetaContentType = model.MetaContentType;
            }

            if (!string.IsNullOrEmpty(model.MetaContent))
            {
                obj.MetadataContentJson = model.MetaContent;
            }
            if (model.ParentId.HasValue)
            {
                obj.ParentId = model.ParentId;
            }

            //Save Ảnh gốc
            return await _fileService.CreateAsync(applicationId, obj, file, user);
        }
    }
}
