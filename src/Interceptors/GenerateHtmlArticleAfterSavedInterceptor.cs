/*
 * After an article is saved, decides whether its rendered HTML needs rebuilding and hands that
 * work to Hangfire background jobs. Intercept acts only when the publish flag changed or the
 * article is marked hot-fixed: published articles get jobs scheduled at their publish start and
 * end dates, unpublished ones lose their cached HTML (if they were published before) and are
 * regenerated at once. GenerateHtml enqueues render requests for the article page, the homepage
 * and each related category page, and clears per-category top-article cache entries.
 * ActionRequest, DeleteViewRequest and GenerateViewHtml come from the base class.
 */
using Hangfire;
using Newtonsoft.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.News.Business.Helper;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Entities;
using GALREVAN.PortalMng.Business;
using GALREVAN.PortalMng.Business.Models;
using System.Net.Http;

namespace GALREVAN.News.Business.Interceptors
{
    public class GenerateHtmlArticleAfterSavedInterceptor : GenerateHtmlInterceptorBase, IArticleAfterSavedInterceptor
    {
        public int Order { get; set; } = 99;

        private readonly ICacheService _cacheService;
        private readonly INodeService _nodeService;
        private readonly IPortalSettingService _portalSettingService;
        private readonly IArticleCategoryRelationRepository _articleCategoryRelationRepo;
        private readonly ILoggingService _loggingService;

        public GenerateHtmlArticleAfterSavedInterceptor(HttpClient httpClient,
            IPortalSettingService portalSettingService,
            ICacheService cacheService,
            INodeService nodeService,
            ILoggingService loggingService,
            IArticleCategoryRelationRepository articleCategoryRelationRepo) : base(httpClient, cacheService, nodeService, loggingService)
        {
            _portalSettingService = portalSettingService;
            // The same cache, node and logging services also go to the base constructor; these
            // fields are the references this class uses directly.
            _cacheService = cacheService;
            _nodeService = nodeService;
            _articleCategoryRelationRepo = articleCategoryRelationRepo;
            _loggingService = loggingService;
        }

        public async Task Intercept(Guid applicationId, ArticleBaseModel? oldNodeEntity, ArticleBaseModel updatedNodeEntity, RequestUser actor)
        {
            await Task.Delay(0);

            #region Check IsHotFixed
            bool IsHotFixed = false;
            // Null or empty metadata leaves IsHotFixed false.
            if (updatedNodeEntity.MetadataContentObj != null
                && updatedNodeEntity.MetadataContentObj.Any())
            {
                // An absent or empty IsHotFixed meta field, or one that is not "true"/"false",
                // means not hot-fixed.
                bool.TryParse(updatedNodeEntity.MetadataContentObj.GetMetaFieldValue(nameof(IsHotFixed)), out IsHotFixed);
            }
            #endregion

            // New articles (no old entity) and saves that neither toggle IsPublish nor carry the
            // hot-fix flag cause no work at all.
            if (oldNodeEntity != null
                && (oldNodeEntity.IsPublish != updatedNodeEntity.IsPublish
                || IsHotFixed)
                )
            {
                if (updatedNodeEntity.IsPublish == true)
                {
                    if (updatedNodeEntity.PublishStartDate.HasValue)
                    {
                        // NewHelper turns the start date into a delay in seconds, and Hangfire
                        // runs the job after that delay.
                        double jobseconds = NewHelper.CalculatePublishDelayTime(updatedNodeEntity.PublishStartDate.Value, "seconds");

                        // Hangfire serializes these arguments into the job, so the job works on
                        // the models as they were at save time.
                        BackgroundJob.Schedule(() => GenerateHtml(applicationId, oldNodeEntity, updatedNodeEntity, actor), TimeSpan.FromSeconds(jobseconds));
                    }

                    // A second job rebuilds pages at the end date too; when both dates are set,
                    // both jobs are scheduled, and with neither set nothing runs.
                    if (updatedNodeEntity.PublishEndDate.HasValue)
                    {
                        double jobseconds = NewHelper.CalculatePublishDelayTime(updatedNodeEntity.PublishEndDate.Value, "seconds");

                        BackgroundJob.Schedule(() => GenerateHtml(applicationId, oldNodeEntity, updatedNodeEntity, actor), TimeSpan.FromSeconds(jobseconds));
                    }
                }
                else if (updatedNodeEntity.IsPublish == false)
                {
                    // Cached HTML is removed only on a published-to-unpublished change; a hot-fix
                    // save of an article that was already unpublished skips the delete but is
                    // still regenerated.
                    if (oldNodeEntity.IsPublish == true)
                    {
                        await DeleteCacheHtml(applicationId, updatedNodeEntity);
                    }
                    
                    // Unlike the published branch, regeneration here is queued to run immediately.
                    BackgroundJob.Enqueue(() => GenerateHtml(applicationId, oldNodeEntity, updatedNodeEntity, actor));
                }
            }
        }

        /// <summary>
        /// Sends the whole article, serialized to JSON, with its SeoUri and the portal settings to
        /// the base DeleteViewRequest.
        /// </summary>
        public async Task DeleteCacheHtml(Guid applicationId, ArticleBaseModel updateEntity)
        {
            var portalSettings = await _portalSettingService.GetPortalSetting(applicationId);

            var article = JsonConvert.SerializeObject(updateEntity);

            await DeleteViewRequest(updateEntity.SeoUri, applicationId, portalSettings, article);
        }

        /// <summary>
        /// Runs as a background job. Only TaskCanceledException is caught and logged; any other
        /// exception leaves the method.
        /// </summary>
        public async Task GenerateHtml(Guid applicationId, ArticleBaseModel? oldNodeEntity, ArticleBaseModel updatedNodeEntity, RequestUser actor)
        {
            try
            {
                #region Render Article Detail
                var portalSettings = await _portalSettingService.GetPortalSetting(applicationId);

                // The article's own page is rendered by a separate job, queued before any category
                // work.
                BackgroundJob.Enqueue(() => ActionRequest(updatedNodeEntity.SeoUri, applicationId, portalSettings));

                IEnumerable<ArticleCategoryRelationEntity> articleCategories = await _articleCategoryRelationRepo.GetByArticleAsync(applicationId, updatedNodeEntity.Id);

                List<string> categoryCodes = new List<string>();
                foreach (var item in articleCategories.ToList())
                {
                    #region Remove Caching page
                    // The key lowercases the code, so "News-Highlight" clears
                    // "TopArticlesByCategory_{applicationId}_news-highlight".
                    var cacheName = $"TopArticlesByCategory_{applicationId}_{item.ObjectCode.ToLower()}";
                    await _cacheService.Remove(cacheName);
                    #endregion Remove Caching page

                    var homepageHtmlCode = item.ObjectCode;
                    // Strips placement suffixes so variants collapse to one base code, e.g.
                    // "news-highlight-left" becomes "news". The longer suffixes must go before
                    // "-highlight", or that removal would leave "-left" or "-bottom" behind.
                    // Replace is case-sensitive, so uppercase suffixes stay.
                    homepageHtmlCode = homepageHtmlCode.Replace("-highlight-bottom", "")
                        .Replace("-highlight-left", "").Replace("-highlight", "")
                        .Replace("-most-read", "");
                    // Codes containing "trang-chu" are dropped, and duplicates are kept once:
                    // "news-highlight" and "news-most-read" both yield a single "news".
                    if (!homepageHtmlCode.Contains("trang-chu") && !categoryCodes.Contains(homepageHtmlCode))
                    {
                        categoryCodes.Add(homepageHtmlCode);
                    }
                }

                #region Render Homepage
                // The homepage is re-rendered whenever its URL is set, whatever categories the
                // article has.
                if (!string.IsNullOrEmpty(portalSettings.HomePageUrl))
                {
                    BackgroundJob.Enqueue(() => ActionRequest(portalSettings.HomePageUrl, applicationId, portalSettings));
                }
                #endregion Render Homepage

                #region Render category pages
                // With no category codes, the node lookup is skipped.
                if (categoryCodes.Count > 0)
                {
                    var nodeQueryModel = new NodeQueryModel { Codes = categoryCodes };

                    var allCategories = await _nodeService.ListAllAsync(applicationId, nodeQueryModel);

                    if (allCategories.Any())
                    {
                        foreach (var category in allCategories.ToArray())
                        {
                            #region Render 
                            // A category without a SeoUri meta field passes an empty string. Each
                            // category gets two jobs: this request and the GenerateViewHtml call.
                            BackgroundJob.Enqueue(() => ActionRequest(category.MetadataObj.GetMetaFieldValue(nameof(ArticleBaseModel.SeoUri)) ?? string.Empty, applicationId, portalSettings));
                            #endregion Render

                            BackgroundJob.Enqueue(() => GenerateViewHtml(applicationId, portalSettings, category));
                        }
                    }
                }
                #endregion Render category pages

                categoryCodes = null;
                #endregion Render Article Detail
            }
            catch (TaskCanceledException err)
            {
                var errMessage = err.Message;
                // The log entry records this action name, an UPDATE event, the NodeEntity type and
                // the article id.
                var action = $"GenerateHtml {nameof(GenerateHtmlArticleAfterSavedInterceptor)} Job";
                var message = NewHelper.BuildLoggingMsg(errMessage, action);

                await _loggingService.TrackEventAsync(applicationId,
                actor,
                action,
                ActionEvent.UPDATE,
                nameof(NodeEntity),
                updatedNodeEntity.Id.ToString(),
                message);
            }
        }
    }
}
