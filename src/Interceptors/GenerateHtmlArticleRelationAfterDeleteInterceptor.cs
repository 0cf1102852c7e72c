/*
 * After article-category relations are deleted, queues a Hangfire job that refreshes the cached
 * data and pages tied to those relations. For each relation, the job drops the cached top-articles
 * entry for its code. It then strips the placement suffixes from the code to get a base category
 * code. Next it queues a request for the home page, loads the category nodes whose codes remain,
 * and queues two jobs for each node: an ActionRequest for its SeoUri and a GenerateViewHtml call.
 * Intercept itself only enqueues, so the delete does not wait on any of this work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Framework.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Interceptors;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Business.Models.ArticleObjectRelations;
using GALREVAN.NewsMng.Entities;
using GALREVAN.PortalMng.Business;
using GALREVAN.PortalMng.Business.Models;

namespace GALREVAN.News.Business.Interceptors
{
    public class GenerateHtmlArticleRelationAfterDeleteInterceptor : GenerateHtmlInterceptorBase,
        IArticleCategoryRelationAfterDeleteInterceptor
    {
        public int Order { get; set; } = 99;
        private readonly ICacheService _cacheService;
        private readonly INodeService _nodeService;
        private readonly IPortalSettingService _portalSettingService;

        public GenerateHtmlArticleRelationAfterDeleteInterceptor(
            IPortalSettingService portalSettingService,
            HttpClient httpClient,
            ICacheService cacheService,
            INodeService nodeService,
            ILoggingService loggingService) : base(httpClient, cacheService, nodeService, loggingService)
        {
            _portalSettingService = portalSettingService;
            _cacheService = cacheService;
            _nodeService = nodeService;
        }

        public async Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> articleRelationModel, RequestUser actor)
        {
            BackgroundJob.Enqueue(() => GenerateHtml(applicationId, articleRelationModel, actor));
        }

        public async Task GenerateHtml(Guid applicationId,
            IEnumerable<ArticleObjectRelationResponseModel> articleObjectRelation,
            RequestUser actor)
        {
            var portalSettings = await _portalSettingService.GetPortalSetting(applicationId);

            var categories = new List<string>();
            foreach (var relation in articleObjectRelation)
            {
                // The key uses the lowercased relation code, so ObjectCode must be non-null here.
                var cacheKey = $"TopArticlesByCategory_{applicationId}_{relation.ObjectCode.ToLower()}";
                await this._cacheService.Remove(cacheKey);
                var value = relation.ObjectCode;
                // The longer suffixes are removed before "-highlight" so that "x-highlight-bottom"
                // becomes "x" and not "x-bottom". For example, "the-thao-most-read" becomes
                // "the-thao".
                value = value.Replace("-highlight-bottom", "").Replace("-highlight-left", "").Replace("-highlight", "")
                    .Replace("-most-read", "");
                // Codes containing "trang-chu" are left out because the home page is requested
                // separately below. Codes that several relations reduce to the same value are kept
                // only once.
                if (!value.Contains("trang-chu") && !categories.Contains(value))
                {
                    categories.Add(value);
                }
            }

            // The home page is queued whenever its URL is set, even if no category codes remain.
            if (!string.IsNullOrEmpty(portalSettings.HomePageUrl))
            {
                BackgroundJob.Enqueue(() =>
                    ActionRequest(portalSettings.HomePageUrl, applicationId, portalSettings));
            }

            // When every code was excluded, no node lookup is made.
            if (categories.Count > 0)
            {
                var listNodeCategory = await _nodeService.ListAllAsync(applicationId, new NodeQueryModel()
                {
                    Codes = categories
                });
                // The result is materialized once so that Any and the loop do not enumerate the
                // query twice.
                var nodeCategoryArray = listNodeCategory as NodeEntity[] ?? listNodeCategory.ToArray();
                if (nodeCategoryArray.Any())
                {
                    foreach (var category in nodeCategoryArray)
                    {
                        // A category without SeoUri metadata passes an empty string to
                        // ActionRequest.
                        BackgroundJob.Enqueue(() =>
                            ActionRequest(
                                category.MetadataObj.GetMetaFieldValue("SeoUri") ?? string.Empty,
                                applicationId, portalSettings));

                        BackgroundJob.Enqueue(() =>
                            GenerateViewHtml(
                                applicationId, portalSettings, category));
                    }
                }
            }
        }
    }
}
