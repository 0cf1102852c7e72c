/*
 * Turns a workflow state change on a saved article into a queued notification. Intercept ignores
 * saves where either version is missing or the state is unchanged. Otherwise InterceptJob enqueues
 * a Hangfire job that calls HandleCommunication with the notification action type for the updated
 * article.
 */
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Hangfire;
using GALREVAN.News.Business.Helper;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.News.Business.Interceptors
{
    public class NotificationArticleAfterPatchStateSavedInterceptor : IArticleAfterSavedInterceptor
    {
        private readonly IArticleCommunicationService _communicationService;
        
        public int Order { get; set; } = 100;
        public NotificationArticleAfterPatchStateSavedInterceptor(IArticleCommunicationService communicationService)
        {
            _communicationService = communicationService;
        }

        public virtual async Task Intercept(Guid applicationId, ArticleBaseModel? oldNodeEntity, ArticleBaseModel? updatedNodeEntity, RequestUser actor)
        {
            if(oldNodeEntity == null || updatedNodeEntity == null || oldNodeEntity.WorkflowState == updatedNodeEntity.WorkflowState)
            {
                return;
            }
            
            // Only the updated version is passed on; the old version served just for the state
            // comparison.
            await InterceptJob(applicationId, updatedNodeEntity, actor);
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task InterceptJob(Guid applicationId, ArticleBaseModel? model, RequestUser actor)
        {
            // The method returns right after enqueuing, and delivery happens later in the Hangfire
            // worker rather than during the save.
            BackgroundJob.Enqueue(() => _communicationService.HandleCommunication(applicationId, model, actor, ActionTypeEnum.Notification));
        }
    }
}
