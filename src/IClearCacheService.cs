/*
 * Defines an asynchronous clearing of an application's cache as described by a request model.
 */
using GALREVAN.News.Business.Models;

namespace GALREVAN.News.Business
{
    public interface IClearCacheService
    {
        Task ClearCache(Guid appId, ClearCacheRequestModel model);
    }
}
