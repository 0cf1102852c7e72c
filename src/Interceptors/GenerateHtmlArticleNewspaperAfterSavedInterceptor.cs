/*
 * After a category is saved with Enable or Publish status, queues a Hangfire job that reads the
 * application's portal settings and then queues page requests through the base class's
 * ActionRequest. Up to two requests come out of it: one for the default newspaper article page,
 * and one for the newspaper page chosen by the category's TypeSysParam metadata. Intercept only
 * enqueues and returns a completed task, so the saving code never waits for HTML generation.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Framework.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.PortalMng.Business;
using GALREVAN.PortalMng.Business.Models;

namespace GALREVAN.News.Business.Interceptors
{
    public class GenerateHtmlArticleNewspaperAfterSavedInterceptor : GenerateHtmlInterceptorBase, ICategoryAfterSavedInterceptor
    {
        public int Order { get; set; } = 122;
        private readonly IPortalSettingService _portalSettingService;
        private readonly INodeService _nodeService;
        private readonly ICacheService _cacheService;

        public GenerateHtmlArticleNewspaperAfterSavedInterceptor(
            HttpClient httpClient,
            IPortalSettingService portalSettingService,
            ICacheService cacheService,
            INodeService nodeService,
            ILoggingService loggingService) : base(httpClient, cacheService, nodeService, loggingService)
        {
            _portalSettingService = portalSettingService;
            _cacheService = cacheService;
            _nodeService = nodeService;
        }

        public Task Intercept(Guid applicationId, CategoryBaseModel oldNodeEntity, CategoryBaseModel updatedNodeEntity,
            RequestUser actor)
        {
            // Any other status queues nothing.
            if (updatedNodeEntity.StatusObj == StatusEnum.Enable || updatedNodeEntity.StatusObj == StatusEnum.Publish)
            {
                // Hangfire serializes the call and its arguments, so GenerateHtml runs later on a
                // worker with deserialized copies of these models.
                BackgroundJob.Enqueue(() => GenerateHtml(applicationId, oldNodeEntity, updatedNodeEntity, actor));
            }

            return Task.CompletedTask;
        }

        public async Task GenerateHtml(Guid applicationId, CategoryBaseModel oldNodeEntity,
            CategoryBaseModel updatedNodeEntity,
            RequestUser actor)
        {
            var portalSettings = await _portalSettingService.GetPortalSetting(applicationId);

            // A null or empty URL skips this request, but the newspaper lookup below still runs.
            if (!string.IsNullOrEmpty(portalSettings.DefaultNewspaperArticlePageUrl))
            {
                BackgroundJob.Enqueue(() =>
                    ActionRequest(portalSettings.DefaultNewspaperArticlePageUrl, applicationId,
                        portalSettings));
            }

            // A missing TypeSysParam becomes an empty string, which matches no key, so only the
            // default page request can be queued.
            var typeSysParam = updatedNodeEntity.MetadataContentObjs.GetMetaFieldValue("TypeSysParam") ?? string.Empty;

            var dictNewspaper = new Dictionary<string, string>
            {
                { "3", portalSettings.NewsNewspaper },
                { "7", portalSettings.WeekendNewspaper },
                { "37", portalSettings.SpecialNewspaper }
            };

            // For example, TypeSysParam "7" picks WeekendNewspaper; if that setting is empty
            // nothing is queued, and a value such as "5" matches no key.
            if (dictNewspaper.TryGetValue(typeSysParam, out string newspaperUrl) && !string.IsNullOrEmpty(newspaperUrl))
            {
                // The portal settings are passed as a job argument, so they are serialized with
                // the job rather than reloaded.
                BackgroundJob.Enqueue(() =>
                    ActionRequest(newspaperUrl, applicationId,
                        portalSettings));
            }
        }
    }
}
