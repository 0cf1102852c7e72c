/*
 * Carries a cache-clear request: a type, a URL and a category type.
 */
namespace GALREVAN.News.Business.Models;

public class ClearCacheRequestModel
{
    public string Type { get; set; }
    public string Url { get; set; }
    public string CategoryType { get; set; }
}
