/*
 * Queues an email when a saved article's workflow state has changed. The guard in Intercept skips
 * saves with a missing version or an unchanged state. InterceptJob then enqueues a Hangfire job
 * that calls HandleCommunication with the email action type for the updated article.
 */
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Hangfire;
using GALREVAN.News.Business.Helper;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;

namespace GALREVAN.News.Business.Interceptors
{
    public class SendEmailArticleAfterPatchStateSaveInterceptor : IArticleAfterSavedInterceptor
    {
        
        private readonly IArticleCommunicationService _communicationService;
        
        public int Order { get; set; } = 127;
        
        public SendEmailArticleAfterPatchStateSaveInterceptor(IArticleCommunicationService communicationService)
        {
            _communicationService = communicationService;
        }

        public virtual async Task Intercept(Guid applicationId, ArticleBaseModel? oldNodeEntity, ArticleBaseModel? updatedNodeEntity, RequestUser actor)
        {
            // A null version on either side skips the email, because there is no state change to
            // compare.
            if(oldNodeEntity == null || updatedNodeEntity == null || oldNodeEntity.WorkflowState == updatedNodeEntity.WorkflowState)
            {
                return;
            }
            
            await InterceptJob(applicationId, updatedNodeEntity, actor);
        }

        [DisableMultipleQueuedItemsFilter]
        public virtual async Task InterceptJob(Guid applicationId, ArticleBaseModel? model, RequestUser actor)
        {
            // The save does not wait for the email, since HandleCommunication runs later in the
            // Hangfire worker.
            BackgroundJob.Enqueue(() => _communicationService.HandleCommunication(applicationId, model, actor, ActionTypeEnum.Email));
        }
    }
}
