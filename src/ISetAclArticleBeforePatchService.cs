/*
 * Defines an asynchronous step run on an article and its requesting user before a patch.
 */
using GALREVAN.Framework.Business;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.News.Business
{
    public interface ISetAclArticleBeforePatchService
    {
        Task InvokeAsync(Guid applicationId, ArticleBaseModel model, RequestUser actor);
    }
}
