/*
 * Refreshes cached HTML for portal pages by fetching each page and storing its body under a key
 * derived from the full request URL. ClearCache chooses the URLs by request type: one given URL,
 * up to 999 category URLs from the URL management service, or the portal's home page.
 * ActionRequest then fetches each one through the cache host named in the portal settings and
 * writes the returned HTML to the cache service.
 */
using Microsoft.AspNetCore.Http;
using GALREVAN.News.Business.Models;
using GALREVAN.UrlMng.Business;
using GALREVAN.UrlMng.Business.Models;
using GALREVAN.Framework.Common;
using System.Net.Http.Headers;
using GALREVAN.Framework.Cache;
using GALREVAN.PortalMng.Business;
using LinqKit;

namespace GALREVAN.News.Business
{
    public class ClearCacheService : IClearCacheService
    {
        private readonly IUrlMngService _urlMngService;
        private readonly HttpClient _httpClient;
        private readonly ICacheService _cacheService;
        private readonly IPortalSettingService _portalSettingService;
        public ClearCacheService(IUrlMngService urlMngService, HttpClient httpClient, ICacheService cacheService, IPortalSettingService portalSettingService)
        {
            _urlMngService = urlMngService;
            _httpClient = httpClient;
            // The timeout is 30000 ms, which is 30 seconds, and it is set on the injected client.
            // A request that runs longer surfaces as the TaskCanceledException caught in
            // ActionRequest.
            _httpClient.Timeout = TimeSpan.FromMilliseconds(30000);
            _cacheService = cacheService;
            _portalSettingService = portalSettingService;
        }
        public async Task ClearCache(Guid appId, ClearCacheRequestModel model)
        {
            // A null model or an empty Type does nothing, and unrecognized types fall to the
            // default case.
            if (model != null && !string.IsNullOrEmpty(model.Type))
            {
                switch (model.Type)
                {
                    case "url":
                        if (string.IsNullOrEmpty(model.Url))
                        {
                            break;
                        }
                        await ActionRequest(model.Url!, appId);
                        break;
                    case "category":
                        // Only the first page of 999 category URLs is requested, so categories
                        // beyond that count are not refreshed.
                        var urlQueryModel = new UrlQueryModel()
                        {
                            CurrentPage = 1,
                            PageSize = 999,
                            Type = "Category",
                            ResponseType = "OkResult",
                        };
                        var urls = await _urlMngService.GetAllAsync(appId, urlQueryModel);
                        if (urls.Content == null)
                        {
                            break;
                        }
                        // The URLs are fetched one after another. Any exception other than
                        // TaskCanceledException stops the loop and leaves the remaining URLs
                        // unrefreshed.
                        foreach (var x in urls.Content) await ActionRequest(x.Uri, appId);

                        break;
                    case "homepage":
                        //homepage
                        var portalSetting = await _portalSettingService.GetPortalSetting(appId);
                        if (!string.IsNullOrEmpty(portalSetting.HomePageUrl))
                        {
                            await ActionRequest(portalSetting.HomePageUrl, appId);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        private async Task ActionRequest(string url, Guid appId)
        {
            // The portal settings are reloaded for every URL. Unless both CacheHost and
            // CacheQueryParams are set, the URL is silently skipped.
            var portalSetting = await _portalSettingService.GetPortalSetting(appId);
            if (!string.IsNullOrEmpty(portalSetting.CacheHost) && !string.IsNullOrEmpty(portalSetting.CacheQueryParams))
            {
                // The parts are joined as plain text: host "H", url "/a" and params "?q" give
                // "H/a?q". Any separator must therefore already be part of the settings or the
                // URL.
                var fullUrl = portalSetting.CacheHost + url + portalSetting.CacheQueryParams;
                // The key is derived from the full URL, so the same page requested with a
                // different host or different params gets a separate entry.
                var cacheKey = "html-cache-" + GuidUtils.GenerateGuid(fullUrl);
                var cacheExpires = 5;

                try
                {
                    Console.WriteLine("Bắt đầu cache URL:" + fullUrl);
                    using var request = new HttpRequestMessage(HttpMethod.Get, fullUrl);
                    request.Headers.Add("X-ApplicationId", appId.ToString());
                    using HttpResponseMessage response = await _httpClient.SendAsync(request);
                    // A non-success status throws HttpRequestException, which is not caught here
                    // and reaches the caller of ClearCache.
                    response.EnsureSuccessStatusCode();
                    Console.WriteLine("Hoàn thành cache URL:" + response.StatusCode.ToString());

                    string htmlResult = await response.Content.ReadAsStringAsync();
                    // The cache is written only after a successful read, so a failed fetch leaves
                    // any existing entry as it was.
                    await _cacheService.Set(cacheKey, htmlResult, 1, cacheExpires);
                }
                catch (TaskCanceledException ex)
                {
                    Console.WriteLine("Lỗi cache HTML:" + ex.Message);
                }

            }

        }
    }
}
