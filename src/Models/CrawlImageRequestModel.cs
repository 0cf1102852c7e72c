/*
 * Carries an image URL to fetch, a target folder code and upload data.
 */
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.News.Business.Models;

public class CrawlImageRequestModel
{
    public string ImageUrl { get; set; }
    public string FolderCode { get; set; }
    public FileUploadRequestBase FileData { get; set; }
}
