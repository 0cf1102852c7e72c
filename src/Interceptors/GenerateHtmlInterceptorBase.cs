/*
 * Sends cache-refresh requests for a portal's rendered pages to the portal's cache host, and
 * rebuilds category pages recursively. Each request method builds its URL as CacheHost + path +
 * CacheQueryParams and adds an X-ApplicationId header. Each does nothing when either of those two
 * portal settings is empty. GenerateViewHtml clears a category's most-read cache entry, asks the
 * cache host to regenerate that category page, then repeats for every child category.
 * TaskCanceledException is logged rather than thrown; other failures propagate.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Constants;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Models;
using GALREVAN.News.Business.Helper;
using GALREVAN.PortalMng.Business.Models;
using GALREVAN.Framework.Logging;
using Serilog;
using GALREVAN.Framework.Business;
using static GALREVAN.Framework.Constants.Constants;

namespace GALREVAN.News.Business.Interceptors;

public class GenerateHtmlInterceptorBase
{
    /// <summary>
    /// Shared client whose Timeout is set in the constructor, so this instance must not have sent a
    /// request before construction.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ICacheService _cacheService;
    private readonly INodeService _nodeService;
    private readonly ILoggingService _loggingService;

    public GenerateHtmlInterceptorBase(HttpClient httpClient, ICacheService cacheService, INodeService nodeService,ILoggingService loggingService)
    {
        _httpClient = httpClient;
        _cacheService = cacheService;
        _nodeService = nodeService;
        _loggingService = loggingService;
        // This is 30000 seconds, a little over eight hours, replacing the client's default
        // 100-second timeout.
        _httpClient.Timeout = TimeSpan.FromSeconds(30000);
    }

    public virtual async Task ActionViewRequest(string url, Guid applicationId,
        PortalSetting portalSettings, string bodyRequest,string extraQueryParams = "")
    {
        if (!string.IsNullOrEmpty(portalSettings.CacheHost) &&
            !string.IsNullOrEmpty(portalSettings.CacheQueryParams))
        {
            // extraQueryParams is appended after CacheQueryParams, so it must start with '&' to
            // act as a further parameter, as the category call below does.
            var fullUrl = portalSettings.CacheHost + url + portalSettings.CacheQueryParams + extraQueryParams;

            try
            {
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post,
                    fullUrl);
                var content = new StringContent(bodyRequest, Encoding.UTF8, "application/json");
                httpRequestMessage.Content = content;
                httpRequestMessage.Headers.Add("X-ApplicationId", applicationId.ToString());

                var response = await _httpClient.SendAsync(httpRequestMessage);
                // A non-success status throws HttpRequestException, which the catch below does not
                // handle, so it reaches the caller.
                response.EnsureSuccessStatusCode();
            }
            catch (TaskCanceledException ex)
            {
                // Only cancellation or timeout is swallowed here, and it is written only to the
                // static Serilog logger.
                Log.Error("Lỗi cache HTML:"+ex.Message);
            }
        }
    }
    /// <summary>
    /// Works like ActionViewRequest but uses DELETE and takes no extra query parameters.
    /// </summary>
    public virtual async Task DeleteViewRequest(string url, Guid applicationId,
        PortalSetting portalSettings, string bodyRequest)
    {
        if (!string.IsNullOrEmpty(portalSettings.CacheHost) &&
            !string.IsNullOrEmpty(portalSettings.CacheQueryParams))
        {
            var fullUrl = portalSettings.CacheHost + url + portalSettings.CacheQueryParams;

            try
            {
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Delete,
                    fullUrl);
                var content = new StringContent(bodyRequest, Encoding.UTF8, "application/json");
                httpRequestMessage.Content = content;
                httpRequestMessage.Headers.Add("X-ApplicationId", applicationId.ToString());

                var response = await _httpClient.SendAsync(httpRequestMessage);
                response.EnsureSuccessStatusCode();
            }
            catch (TaskCanceledException ex)
            {
                Log.Error("Lỗi xóa file:" + ex.Message);
            }
        }
    }
    /// <summary>
    /// Sends a GET with no body; a timeout is recorded through the logging service under the
    /// internal system user instead of Serilog.
    /// </summary>
    public virtual async Task ActionRequest(string url, Guid applicationId,
        PortalSetting portalSettings)
    {
        if (!string.IsNullOrEmpty(portalSettings.CacheHost) &&
            !string.IsNullOrEmpty(portalSettings.CacheQueryParams))
        {
            var fullUrl = portalSettings.CacheHost + url + portalSettings.CacheQueryParams;

            try
            {
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get,
                    fullUrl);
                httpRequestMessage.Headers.Add("X-ApplicationId", applicationId.ToString());

                var response = await _httpClient.SendAsync(httpRequestMessage);
                response.EnsureSuccessStatusCode();
            }
            catch (TaskCanceledException ex)
            {
                var logMsg = "Lỗi ActionRequest  Job";
                var msgLogAction = NewHelper.BuildLoggingMsg(ex.Message, logMsg);

                await _loggingService.TrackEventAsync(applicationId,
                    new RequestUser
                    {
                        UserId = UserConstants.InternalSystemUserId,
                        UserName = "InternalSystemUser"
                    }, msgLogAction);
            }
        }
    }
    public virtual async Task GenerateViewHtml(Guid applicationId, PortalSetting portalSettings,
        GALREVAN.FileManagementService.Entities.NodeEntity categoryEntity)
    {
        try
        {
            // For category code "Sport" the key is
            // TopArticlesByCategory_{applicationId}_sport-most-read. The code is lower-cased only
            // inside the key; the query string below passes it unchanged.
            var keyTopArticlesByCategory = $"TopArticlesByCategory_{applicationId}_{categoryEntity.Code.ToLower() + "-most-read"}";
            await _cacheService.Remove(keyTopArticlesByCategory);
            await ActionViewRequest("/view2/NewsCategoryMostRead", applicationId, portalSettings, "",
                "&categoryCode=" + categoryEntity.Code);

            // Children are listed by ParentId with Type "news-category" and PageSize 50. Each is
            // handled by a recursive call, so the walk goes depth-first over the category tree.
            var nodeList = (await _nodeService.ListAllAsync(applicationId,
                new NodeQueryModel() { ParentId = categoryEntity.Id, Type = "news-category", PageSize = 50 })
            ).ToList();

            if (nodeList.Any())
            {
                foreach (var node in nodeList)
                {
                    // Each child call has its own catch, so a timeout deep in the tree is logged
                    // there and the loop moves on to the next sibling.
                    await GenerateViewHtml(applicationId, portalSettings, node);
                }
            }
        }
        catch (TaskCanceledException ex)
        {
            var logMsg = "Lỗi GenerateViewHtml  Job";
            var msgLogAction = NewHelper.BuildLoggingMsg(ex.Message, logMsg);

            await _loggingService.TrackEventAsync(applicationId,
                new RequestUser()
                {
                    UserId = UserConstants.InternalSystemUserId,
                    UserName = "InternalSystemUser"
                }, msgLogAction);
        }
    }
}
