/*
 * Tests the news module's page-cache interceptors and its clear-cache service against a portal
 * whose CacheHost is the test host's local HTTP listener. Each test then reads which requests
 * reached the listener (host.Http.For groups them per application) and which cache entries are
 * left. NewPortalAsync gives every test its own application id, so requests and cache keys from
 * other tests are filtered out. Each regenerated page shows up as a request for its path with the
 * portal's CacheQueryParams appended. Regeneration that happens after the interceptor returns is
 * waited for by polling.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.News.Business.Interceptors;
using GALREVAN.News.Business.Models;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Interceptors;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Business.Models.ArticleObjectRelations;
using GALREVAN.NewsMng.Entities;
using GALREVAN.PortalMng.Business;
using GALREVAN.PortalMng.Business.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.UrlMng.Business;
using GALREVAN.UrlMng.Business.Models;

namespace GALREVAN.News.Business.Tests;

/// <summary>Cached pages on the cache host (a local listener), page-cache clearing and the search index.</summary>
[Collection("platform")]
public class CachedPagesTests(PlatformHost host)
{
    /// <summary>
    /// The acting user passed to every interceptor and service call.
    /// </summary>
    private readonly RequestUser _actor = new() { UserId = Guid.NewGuid(), UserName = "tbt", ListRoles = { "TONG_BIEN_TAP" } };
    /// <summary>
    /// The concrete cache singleton, which is also the ICacheService the module uses. Its Entries
    /// therefore show what the module stored or removed.
    /// </summary>
    private InMemoryCacheService Cache => host.Get<InMemoryCacheService>();

    /// <summary>An application whose portal points at the listener, with categories the-thao (child bong-da) and kinh-te.</summary>
    private async Task<Guid> NewPortalAsync()
    {
        // Each page request is built from these settings: the path plus CacheQueryParams. For
        // example, HomePageUrl "/trang-chu" becomes "GET /trang-chu?cache=1" at the listener.
        var appId = Guid.NewGuid();
        host.Get<InMemoryPortalSettingService>().Save(appId, new PortalSetting
        {
            CacheHost = host.Http.BaseUrl,
            CacheQueryParams = "?cache=1",
            HomePageUrl = "/trang-chu",
            DefaultNewspaperArticlePageUrl = "/bao-in",
            NewsNewspaper = "/bao-in/thuong-ky",
            WeekendNewspaper = "/bao-in/cuoi-tuan",
            SpecialNewspaper = "/bao-in/dac-biet"
        });
        // The categories are saved as node entities, so the module finds them by code and finds
        // their parent links. "bong-da" is a child of "the-thao".
        var nodes = host.Get<INodeRepository>();
        var theThao = Category(appId, "the-thao", null);
        await nodes.SaveAsync(theThao);
        await nodes.SaveAsync(Category(appId, "bong-da", theThao.Id));
        await nodes.SaveAsync(Category(appId, "kinh-te", null));
        return appId;
    }

    /// <summary>
    /// The SeoUri metadata "/" + code is the path that category page requests use, such as
    /// "/the-thao".
    /// </summary>
    private static NodeEntity Category(Guid appId, string code, Guid? parentId) => new()
    {
        Id = Guid.NewGuid(), ApplicationId = appId, ParentId = parentId, Code = code, Type = "news-category",
        CreatedOnDate = DateTime.UtcNow,
        MetadataObj = new() { new MetaField { FieldName = "SeoUri", FieldValues = "/" + code } }
    };

    /// <summary>
    /// A relation to a category code whose publishing started a minute ago.
    /// </summary>
    private static ArticleObjectRelationResponseModel Relation(Guid articleId, string code) => new()
    {
        ArticleId = articleId, ObjectCode = code, RelationType = "Article-Category", PublishStartDate = DateTime.UtcNow.AddMinutes(-1)
    };

    /// <summary>
    /// Each request is shown as "METHOD path?query", in the order the listener recorded it for this
    /// application. The ClearCache test depends on this order.
    /// </summary>
    private List<string> Requests(Guid appId) => host.Http.For(appId).Select(x => x.Method + " " + x.PathAndQuery).ToList();

    /// <summary>
    /// Waits until every expected request has arrived. Extra requests and their order are not
    /// checked here.
    /// </summary>
    private Task WaitForRequests(Guid appId, params string[] expected)
        => PlatformHost.WaitUntil(() => expected.All(Requests(appId).Contains));

    /// <summary>
    /// The category-level requests the tests expect: a page GET for each root category, and a
    /// most-read POST for all three categories, including the child "bong-da". These are expected
    /// even though the article relations name slot codes such as "the-thao-highlight-left" and
    /// never "bong-da".
    /// </summary>
    private static readonly string[] CategoryPages =
    {
        "GET /the-thao?cache=1", "GET /kinh-te?cache=1",
        "POST /view2/NewsCategoryMostRead?cache=1&categoryCode=the-thao",
        "POST /view2/NewsCategoryMostRead?cache=1&categoryCode=bong-da",
        "POST /view2/NewsCategoryMostRead?cache=1&categoryCode=kinh-te",
    };

    private async Task AfterSavedAsync(Guid appId, ArticleBaseModel oldArticle, ArticleBaseModel newArticle)
    {
        // Runs each registered article-after-saved interceptor in ascending Order, awaiting each
        // one before the next.
        foreach (var interceptor in host.Get<IEnumerable<IArticleAfterSavedInterceptor>>().OrderBy(x => x.Order))
            await interceptor.Intercept(appId, oldArticle, newArticle, _actor);
    }

    private async Task<ArticleBaseModel> ArticleInCategoriesAsync(Guid appId, bool isPublish)
    {
        // The SeoUri includes the first six hex digits of the application id, so article pages
        // from different tests have different paths. For example, app id 3f2a9c… gives
        // "/tin/bai-3f2a9c".
        var article = new ArticleBaseModel { Id = Guid.NewGuid(), Title = "Bài", SeoUri = "/tin/bai-" + appId.ToString("N")[..6], IsPublish = isPublish, WorkflowState = "Đã xuất bản" };
        // These are slot codes: a category code plus a slot, and "trang-chu-highlight" is a
        // home-page slot. The checks below show that requests use the category or the home page,
        // never the slot code.
        await host.Get<IArticleCategoryRelationRepository>().SaveAsync(appId, article.Id, new[] { "the-thao-highlight-left", "kinh-te-most-read", "trang-chu-highlight" }
            .Select(code => new ArticleCategoryRelationEntity { ArticleId = article.Id, ObjectCode = code }));
        return article;
    }

    [Fact]
    public async Task PublishedArticle_RegeneratesArticleHomeAndCategoryPagesAndClearsCaches()
    {
        var appId = await NewPortalAsync();
        var article = await ArticleInCategoriesAsync(appId, false);
        // A copy of the article, so that the old and new versions passed to the interceptors are
        // separate objects.
        var published = article.AutoMap<ArticleBaseModel, ArticleBaseModel>();
        published.IsPublish = true;
        // A publishing window that spans the current time.
        published.PublishStartDate = DateTime.UtcNow.AddMinutes(-1);
        published.PublishEndDate = DateTime.UtcNow.AddDays(1);
        // Two cached top-article lists for this application. The second is for
        // "bong-da-most-read", which no relation of the article names, and it must be cleared too.
        await Cache.Set($"TopArticlesByCategory_{appId}_the-thao-highlight-left", "x", 1, 5);
        await Cache.Set($"TopArticlesByCategory_{appId}_bong-da-most-read", "x", 1, 5);

        await AfterSavedAsync(appId, article, published);

        await WaitForRequests(appId, CategoryPages.Append($"GET {article.SeoUri}?cache=1").Append("GET /trang-chu?cache=1").ToArray());
        // Publishing sends no DELETE, and "trang-chu-highlight" is not requested as if it were a
        // page.
        Assert.DoesNotContain(Requests(appId), x => x.Contains("trang-chu-highlight") || x.StartsWith("DELETE"));
        // No cache key containing this application's id may be left.
        Assert.DoesNotContain(Cache.Entries.Keys, x => x.Contains(appId.ToString()));
    }

    [Fact]
    public async Task UnpublishedArticle_DeletesItsPageAtOnceThenRegenerates()
    {
        var appId = await NewPortalAsync();
        var article = await ArticleInCategoriesAsync(appId, true);
        var unpublished = article.AutoMap<ArticleBaseModel, ArticleBaseModel>();
        unpublished.IsPublish = false;

        await AfterSavedAsync(appId, article, unpublished);

        // Right after the interceptors return, the DELETE of the article page is the only request
        // recorded. Category and home pages follow later, and the article page is not requested
        // again.
        var delete = Assert.Single(host.Http.For(appId));
        Assert.Equal($"DELETE {article.SeoUri}?cache=1", delete.Method + " " + delete.PathAndQuery);
        // The DELETE request carries the article id in its body.
        Assert.Contains(article.Id.ToString(), delete.Body);
        await WaitForRequests(appId, CategoryPages.Append("GET /trang-chu?cache=1").ToArray());
    }

    [Fact]
    public async Task SaveWithoutPublishChange_RegeneratesOnlyWhenHotFixed()
    {
        var appId = await NewPortalAsync();
        var article = await ArticleInCategoriesAsync(appId, true);
        var edited = article.AutoMap<ArticleBaseModel, ArticleBaseModel>();
        // A metadata change with no change to the publish state.
        edited.MetadataContentObj = new() { new MetaField { FieldName = "SeoTitle", FieldValues = "Bài" } };
        edited.PublishStartDate = DateTime.UtcNow.AddMinutes(-1);

        // Two saves that must produce no requests: the first has no IsHotFixed field, and the
        // second has the field with an empty value. The one-second wait gives any late requests
        // time to show up before the empty check.
        await AfterSavedAsync(appId, article, edited);
        edited.MetadataContentObj.Add(new MetaField { FieldName = "IsHotFixed", FieldValues = "" });
        await AfterSavedAsync(appId, article, edited);
        await Task.Delay(1000);
        Assert.Empty(Requests(appId));

        // Index 1 is the IsHotFixed field added above. Setting it to "True" makes the same save
        // regenerate the article page and the category pages.
        edited.MetadataContentObj[1].FieldValues = "True";
        await AfterSavedAsync(appId, article, edited);
        await WaitForRequests(appId, $"GET {article.SeoUri}?cache=1", "GET /the-thao?cache=1");
    }

    [Fact]
    public async Task RelationSavedAndDeleted_ClearCategoryCachesAndRefreshBaseCategoryPages()
    {
        var appId = await NewPortalAsync();
        var articleId = Guid.NewGuid();
        var relations = new[] { "the-thao-highlight-bottom", "kinh-te-most-read", "trang-chu" }.Select(code => Relation(articleId, code)).ToList();
        await Cache.Set($"TopArticlesByCategory_{appId}_the-thao-highlight-bottom", "x", 1, 5);
        // Several interceptors are registered for relation saves, so the one under test is picked
        // by its concrete type.
        var saved = host.Get<IEnumerable<IArticleCategoryRelationAfterSavedInterceptor>>().OfType<GenerateHtmlArticleRelationAfterSavedInterceptor>().Single();

        // A null old-relations list with the new list stands for newly added relations.
        await saved.Intercept(appId, null, relations, _actor);

        await WaitForRequests(appId, CategoryPages.Append("GET /trang-chu?cache=1").ToArray());
        Assert.DoesNotContain(Cache.Entries.Keys, x => x.Contains(appId.ToString()));
        // Pages are regenerated by base category code. No request may use a slot code such as
        // "/kinh-te-most-read?cache=1", and the home page is reached as "/trang-chu" rather than
        // as categoryCode=trang-chu.
        Assert.DoesNotContain(Requests(appId), x => x.Contains("highlight") || x.Contains("most-read?") || x.Contains("categoryCode=trang-chu"));

        // A second application, so that requests left over from the save above cannot satisfy the
        // wait for the delete.
        var deleteAppId = await NewPortalAsync();
        await Cache.Set($"TopArticlesByCategory_{deleteAppId}_kinh-te-most-read", "x", 1, 5);
        var deleted = host.Get<IEnumerable<IArticleCategoryRelationAfterDeleteInterceptor>>().OfType<GenerateHtmlArticleRelationAfterDeleteInterceptor>().Single();

        await deleted.Intercept(deleteAppId, relations, _actor);

        await WaitForRequests(deleteAppId, CategoryPages.Append("GET /trang-chu?cache=1").ToArray());
        Assert.DoesNotContain(Cache.Entries.Keys, x => x.Contains(deleteAppId.ToString()));
    }

    [Fact]
    public async Task NewspaperCategorySaved_RefreshesDefaultAndEditionPages()
    {
        var appId = await NewPortalAsync();
        var interceptor = host.Get<IEnumerable<ICategoryAfterSavedInterceptor>>().Single();
        // Builds a newspaper category with the given status and, when typeSysParam is given, a
        // TypeSysParam metadata field.
        CategoryBaseModel Newspaper(StatusEnum status, string? typeSysParam) => new()
        {
            Id = Guid.NewGuid(), StatusObj = status,
            MetadataContentObjs = typeSysParam == null ? new() : new() { new MetaField { FieldName = "TypeSysParam", FieldValues = typeSysParam } }
        };

        await interceptor.Intercept(appId, null, Newspaper(StatusEnum.Disable, "3"), _actor);
        await interceptor.Intercept(appId, null, Newspaper(StatusEnum.Publish, "7"), _actor);
        // The job itself, for a category without TypeSysParam: it must not fail.
        await ((GenerateHtmlArticleNewspaperAfterSavedInterceptor)interceptor).GenerateHtml(appId, null, Newspaper(StatusEnum.Enable, null), _actor);

        // The three calls together lead to exactly two requests for the default newspaper page.
        await PlatformHost.WaitUntil(() => Requests(appId).Count(x => x == "GET /bao-in?cache=1") == 2);
        // Of the edition pages, only the weekend one is requested.
        Assert.Equal(new[] { "GET /bao-in/cuoi-tuan?cache=1" }, Requests(appId).Where(x => x.StartsWith("GET /bao-in/")));
    }

    [Fact]
    public async Task RelationSavedOrDeleted_IndexesTheArticles()
    {
        // No portal is needed, because only the search index is checked.
        var appId = Guid.NewGuid();
        var articles = host.Get<IArticleRepository>();
        var first = await articles.SaveAsync(appId, new ArticleBaseModel { Id = Guid.NewGuid(), Title = "Một" }, false, _actor);
        var second = await articles.SaveAsync(appId, new ArticleBaseModel { Id = Guid.NewGuid(), Title = "Hai" }, false, _actor);
        var index = host.Get<InMemorySearchObjectService<ArticleBaseModel>>().Documents;
        var afterSave = host.Get<IEnumerable<IArticleCategoryRelationAfterSavedInterceptor>>().OfType<IndexArticleAfterSaveRelation>().Single();
        var afterDelete = host.Get<IEnumerable<IArticleCategoryRelationAfterDeleteInterceptor>>().OfType<IndexArticleAfterDeleteRelation>().Single();

        // The interceptor gets the old relations (second article) and the new ones (first
        // article). Only the article of the new relations is indexed.
        await afterSave.Intercept(appId, new[] { Relation(second.Id, "kinh-te") }, new[] { Relation(first.Id, "the-thao") }, _actor);
        await PlatformHost.WaitUntil(() => index.ContainsKey((appId, first.Id)));
        Assert.False(index.ContainsKey((appId, second.Id)));

        await afterDelete.Intercept(appId, new[] { Relation(second.Id, "kinh-te") }, _actor);
        await PlatformHost.WaitUntil(() => index.ContainsKey((appId, second.Id)));
        // The indexed document carries the title stored in the repository.
        Assert.Equal("Hai", index[(appId, second.Id)].Title);
    }

    [Fact]
    public async Task ClearCache_FetchesPagesIntoTheCacheByType()
    {
        var appId = await NewPortalAsync();
        var urls = host.Get<InMemoryUrlMngRepository>();
        urls.Save(appId, new UrlModel { Uri = "/the-thao", Type = "Category" });
        urls.Save(appId, new UrlModel { Uri = "/kinh-te", Type = "Category" });
        urls.Save(appId, new UrlModel { Uri = "/tin/bai-1", Type = "Article" });
        var service = host.Get<IClearCacheService>();
        // The cache key the test expects for a page: "html-cache-" followed by
        // GuidUtils.GenerateGuid of the full URL, which is BaseUrl + path + "?cache=1".
        string Key(string url) => "html-cache-" + GuidUtils.GenerateGuid(host.Http.BaseUrl + url + "?cache=1");

        // Five requests of different types. The assertion after them lists what each one fetched,
        // in order: "url" fetches its Url, and "category" fetches each URL record of type Category
        // but not the Article one. "homepage" fetches HomePageUrl. "url" with no Url and "article"
        // fetch nothing.
        await service.ClearCache(appId, new ClearCacheRequestModel { Type = "url", Url = "/tin/bai-2" });
        await service.ClearCache(appId, new ClearCacheRequestModel { Type = "category" });
        await service.ClearCache(appId, new ClearCacheRequestModel { Type = "homepage" });
        await service.ClearCache(appId, new ClearCacheRequestModel { Type = "url" });
        await service.ClearCache(appId, new ClearCacheRequestModel { Type = "article", Url = "/tin/bai-3" });

        Assert.Equal(new[] { "GET /tin/bai-2?cache=1", "GET /the-thao?cache=1", "GET /kinh-te?cache=1", "GET /trang-chu?cache=1" }, Requests(appId));
        // Each fetched page is stored under its key. The test only checks that the stored text
        // contains the requested path and query.
        Assert.Contains("/the-thao?cache=1", Cache.Entries[Key("/the-thao")]);
        Assert.Contains("/kinh-te?cache=1", Cache.Entries[Key("/kinh-te")]);
        Assert.Contains("/trang-chu?cache=1", Cache.Entries[Key("/trang-chu")]);
        Assert.Contains("/tin/bai-2?cache=1", Cache.Entries[Key("/tin/bai-2")]);
    }
}
