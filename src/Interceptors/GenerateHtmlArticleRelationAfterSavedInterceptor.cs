/*
 * Reacts to saved article-category relations by scheduling Hangfire jobs that rebuild the affected
 * pages at the moments those relations start or stop being published. Intercept merges old and new
 * relations and turns each publish start and end date into a delay in seconds. It then groups
 * relations that share a delay and schedules one GenerateHtml job per group. GenerateHtml clears
 * the cached top-article list for each relation and reduces object codes to base category codes.
 * It then enqueues one home page job plus two jobs per matching category node, using ActionRequest
 * and GenerateViewHtml from the base class.
 */
using Hangfire;
using Microsoft.Extensions.Logging.Abstractions;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Framework.Logging;
using GALREVAN.NewsMng.Business.Interceptors;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Business.Models.ArticleObjectRelations;
using GALREVAN.News.Business.Helper;
using GALREVAN.PortalMng.Business;

namespace GALREVAN.News.Business.Interceptors
{
    public class GenerateHtmlArticleRelationAfterSavedInterceptor : GenerateHtmlInterceptorBase, IArticleCategoryRelationAfterSavedInterceptor
    {
        private readonly ICacheService _cacheService;
        private readonly INodeService _nodeService;
        private readonly IPortalSettingService _portalSettingService;

        public int Order { get; set; } = 97;

        public GenerateHtmlArticleRelationAfterSavedInterceptor(HttpClient httpClient
        , IPortalSettingService portalSettingService
        , ICacheService cacheService
        , INodeService nodeService
        , ILoggingService loggingService) : base(httpClient, cacheService,nodeService, loggingService)
        {
            _portalSettingService = portalSettingService;
            // The same cache and node services go to the base class and are also kept here for
            // GenerateHtml.
            _cacheService = cacheService;
            _nodeService = nodeService;
        }

        public async Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> oldArticleObjectRelation, IEnumerable<ArticleObjectRelationResponseModel> updatedArticleObjectRelation, RequestUser actor)
        {
            // Old relations are appended so that categories an article was removed from are
            // rebuilt too. A relation in both lists appears twice, and GenerateHtml drops the
            // repeated codes.
            var objectRelations = updatedArticleObjectRelation;
            if (oldArticleObjectRelation != null)
                objectRelations = objectRelations.Concat(oldArticleObjectRelation);

            var collectionDateTimeExecution = new Dictionary<double, List<ArticleObjectRelationResponseModel>>();

            foreach (var articleCategoryRelationEntity in objectRelations)
            {
                // calculate time execution of method
                if (articleCategoryRelationEntity.PublishStartDate.HasValue)
                {
                    // Keys are exact double seconds values, so groups merge only on identical
                    // delays. Every past or current date clamps to 0, and all of them share one
                    // immediate job.
                    var exeTimeStart = NewHelper.CalculatePublishDelayTime(articleCategoryRelationEntity.PublishStartDate.Value, "seconds");

                    if (!collectionDateTimeExecution.TryGetValue(exeTimeStart, out var list))
                    {
                        collectionDateTimeExecution.Add(exeTimeStart, new List<ArticleObjectRelationResponseModel>() { articleCategoryRelationEntity });
                    }
                    else
                    {
                        list.Add(articleCategoryRelationEntity);
                    }
                }

                // A relation with both dates lands in two groups, so its pages are rebuilt once at
                // the start and again at the end.
                if (articleCategoryRelationEntity.PublishEndDate.HasValue)
                {
                    var exeTimeEnd = NewHelper.CalculatePublishDelayTime(articleCategoryRelationEntity.PublishEndDate.Value, "seconds");

                    if (!collectionDateTimeExecution.TryGetValue(exeTimeEnd, out var list))
                    {
                        collectionDateTimeExecution.Add(exeTimeEnd, new List<ArticleObjectRelationResponseModel>() { articleCategoryRelationEntity });
                    }
                    else
                    {
                        list.Add(articleCategoryRelationEntity);
                    }
                }
            }

            foreach (var job in collectionDateTimeExecution)
            {
                // Hangfire serializes the call and its arguments, so GenerateHtml later runs with
                // the relation list as captured here.
                BackgroundJob.Schedule(() => GenerateHtml(applicationId, job.Value, actor), TimeSpan.FromSeconds(job.Key));
            }
        }

        public async Task GenerateHtml(
            Guid applicationId,
            IEnumerable<ArticleObjectRelationResponseModel> articleObjectRelation,
            RequestUser actor)
        {
            var portalSettings = await _portalSettingService.GetPortalSetting(applicationId);

            var categoryCodes = new List<string>();
            foreach (var relation in articleObjectRelation)
            {
                #region [Clear Cache]
                // The key uses the raw lowercased code with its suffix, so each variant list of a
                // category has its own cache entry cleared.
                var cacheKey = $"TopArticlesByCategory_{applicationId}_{relation.ObjectCode.ToLower()}";
                await _cacheService.Remove(cacheKey);
                #endregion
                
                var code = relation.ObjectCode;
                // The longer "-highlight-bottom" and "-highlight-left" must be removed first.
                // Removing "-highlight" first would leave "-bottom" or "-left" behind, whereas
                // "sports-highlight-left" must become "sports".
                code = code.Replace("-highlight-bottom", "").Replace("-highlight-left", "").Replace("-highlight", "")
                    .Replace("-most-read", "");
                // Codes containing "trang-chu" get no category rebuild, although their cache entry
                // was still cleared above.
                if (code.Contains("trang-chu"))
                    continue;
                
                if (!categoryCodes.Contains(code))
                {
                    categoryCodes.Add(code);
                }
            }

            // The home page job is enqueued whenever a URL is configured, even when no category
            // codes remain.
            if (!string.IsNullOrEmpty(portalSettings.HomePageUrl))
                // Regenerate home page when update new content
                BackgroundJob.Enqueue(() =>
                    ActionRequest(portalSettings.HomePageUrl, applicationId, portalSettings));

            if (categoryCodes.Count <= 0)
                return;

            var categories = await _nodeService.ListAllAsync(applicationId, new NodeQueryModel()
            {
                Codes = categoryCodes
            });

            // Materializing once keeps Any and the loop from enumerating the query result twice.
            categories = categories as NodeEntity[] ?? categories.ToArray();
            if (categories.Any())
            {
                foreach (var category in categories)
                {
                    //Re-generate category page 
                    BackgroundJob.Enqueue(() => ActionRequest(category.MetadataObj.GetMetaFieldValue("SeoUri") ?? string.Empty,
                        applicationId, portalSettings));

                    //Re-generate render html 
                    BackgroundJob.Enqueue(() => GenerateViewHtml(applicationId, portalSettings, category));
                }
            }
        }
    }
}
