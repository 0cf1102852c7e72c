/*
 * Defines how an image described by a crawl request is saved for an application, returning the
 * stored file record.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.News.Business.Models;

namespace GALREVAN.News.Business
{
    public interface IArticleCrawlImageService
    {
        Task<FileEntity> SaveImage(CrawlImageRequestModel model, Guid appId, RequestUser actor);
    }
}
