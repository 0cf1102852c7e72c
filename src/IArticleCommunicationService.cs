/*
 * Defines how an article is handled for an application and requesting user through a chosen
 * channel, notification or email.
 */
using GALREVAN.Framework.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.News.Business.Helper;

namespace GALREVAN.News.Business
{
    public interface IArticleCommunicationService
    {
        Task HandleCommunication(Guid applicationId, ArticleBaseModel model, RequestUser actor, ActionTypeEnum actionType);
    }
}
