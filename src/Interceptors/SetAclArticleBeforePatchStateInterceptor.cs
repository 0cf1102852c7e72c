/*
 * Before an article is saved with a new workflow state, applies access-control changes through
 * ISetAclArticleBeforePatchService. Saves where either version is missing or the state is
 * unchanged are skipped. The service call is awaited inline rather than queued.
 */
using GALREVAN.Framework.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.Identity.Business;

namespace GALREVAN.News.Business.Interceptors
{
    public class SetAclArticleBeforePatchStateInterceptor : IArticleBeforeSavedInterceptor
    {
        private readonly ISetAclArticleBeforePatchService _setAclArticleBeforePatchService;

        public int Order { get; set; } = 99;

        public SetAclArticleBeforePatchStateInterceptor(IRoleService roleService,
            ISetAclArticleBeforePatchService setAclArticleBeforePatchService)
        {
            _setAclArticleBeforePatchService = setAclArticleBeforePatchService;
        }

        public virtual async Task Intercept(Guid applicationId, ArticleBaseModel? oldNodeEntity,
            ArticleBaseModel? updatedNodeEntity, RequestUser actor)
        {
            if (oldNodeEntity == null || updatedNodeEntity == null || oldNodeEntity.WorkflowState == updatedNodeEntity.WorkflowState)
            {
                return;
            }
            // Because the call is awaited directly, an exception from the service propagates out
            // of Intercept instead of running in a background job.
            await _setAclArticleBeforePatchService.InvokeAsync(applicationId, updatedNodeEntity, actor);
        }
    }
}
