/*
 * These tests cover the news sitemap generator and the personal favourites service. The sitemap
 * test saves articles and URL entries for a fresh application, clears the output folder, runs
 * GenerateSitemap once, then reads the written XML back and compares its loc values with expected
 * URLs. The favourites tests save entries through a scoped IMyFavoriteService and check what
 * GetAllAsync returns for filters, sorting, paging and the trimming of non-favourite entries.
 */
using System.Xml.Linq;
using GALREVAN.Framework.Business;
using GALREVAN.News.Business.SitemapGenerators;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.PersonalizationService.Business.MyFavorite;
using GALREVAN.PersonalizationService.Entities;
using GALREVAN.PersonalizationService.Models.MyFavorite;
using GALREVAN.UrlMng.Business;
using GALREVAN.UrlMng.Business.Models;

namespace GALREVAN.News.Business.Tests;

[Collection("platform")]
public class SitemapAndFavoritesTests(PlatformHost host)
{
    /// <summary>
    /// Returns the text of every loc element in the sitemap 0.9 namespace, in document order; an
    /// element in another namespace would not be found.
    /// </summary>
    private static List<string> Locations(string file)
        => XDocument.Load(file).Descendants(XName.Get("loc", "http://www.sitemaps.org/schemas/sitemap/0.9")).Select(x => x.Value).ToList();

    [Fact]
    public async Task GenerateSitemap_WritesMonthFilesForPublishedArticlesCategoriesAndTheRoot()
    {
        var appId = Guid.NewGuid();
        var actor = new RequestUser { UserId = Guid.NewGuid(), UserName = "tbt" };
        var articles = host.Get<IArticleRepository>();
        // Saves through the repository directly, bypassing the save interceptors; the published
        // state is the Vietnamese text "Đã xuất bản".
        async Task Article(string uri, string state, DateTime publish, string type = "news-article")
            => await articles.SaveAsync(appId, new ArticleBaseModel { Id = Guid.NewGuid(), Uri = uri, Type = type, WorkflowState = state, PublishStartDate = publish }, false, actor);
        await Article("/tin/mot", "Đã xuất bản", new DateTime(2025, 3, 10));
        await Article("/tin/hai", "Đã xuất bản", new DateTime(2025, 3, 20));
        await Article("/tin/ba", "Đã xuất bản", new DateTime(2025, 5, 2));
        await Article("/tin/nhap", "Nháp", new DateTime(2025, 4, 2));
        await Article("/bao-in/bai", "Đã xuất bản", new DateTime(2025, 4, 3), "newspaper-article");
        // The URL store gives the category list; "/tin/mot" is also stored here but typed
        // news-article, and categories.xml must leave it out.
        host.Get<InMemoryUrlMngRepository>().Save(appId, new UrlModel { Uri = "/the-thao", Type = "news-category" });
        host.Get<InMemoryUrlMngRepository>().Save(appId, new UrlModel { Uri = "/tin/mot", Type = "news-article" });
        // The path is relative to the working directory, and the "vi" suffix matches the
        // configured default language. Deleting and recreating it stops files from an earlier run
        // counting.
        var root = Path.GetFullPath("wwwroot-vi");
        if (Directory.Exists(root))
            Directory.Delete(root, true);
        Directory.CreateDirectory(root);

        await host.Get<ISitemapService>().GenerateSitemap(appId);

        // April gets no file: one April article is in the "Nháp" state and the other has type
        // newspaper-article, and both are left out. Month numbers are not zero-padded, as in
        // news-2025-3.xml.
        Assert.Equal(new[] { "news-2025-3.xml", "news-2025-5.xml", "categories.xml" }.Order(),
            Directory.GetFiles(Path.Combine(root, "sitemaps")).Select(Path.GetFileName).Order());
        Assert.Equal(new[] { "https://news.test/tin/mot", "https://news.test/tin/hai" }.Order(), Locations(Path.Combine(root, "sitemaps", "news-2025-3.xml")).Order());
        Assert.Equal(new[] { "https://news.test/the-thao" }, Locations(Path.Combine(root, "sitemaps", "categories.xml")));
        // The root index lists categories first, then month files newest first (month 5 before
        // month 3), each addressed under the domain.
        Assert.Equal(new[] { "https://news.test/sitemaps/categories.xml", "https://news.test/sitemaps/news-2025-5.xml", "https://news.test/sitemaps/news-2025-3.xml" },
            Locations(Path.Combine(root, "sitemap.xml")));
        var index = XDocument.Load(Path.Combine(root, "sitemap.xml")).Root!;
        // The root element must be sitemapindex and every child a sitemap element.
        Assert.Equal(new[] { "sitemapindex", "sitemap" }, index.Elements().Select(x => x.Name.LocalName).Distinct().Prepend(index.Name.LocalName));
    }

    [Fact]
    public async Task Favorites_FilterAndPage()
    {
        using var scope = host.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IMyFavoriteService>();
        var appId = Guid.NewGuid();
        var owner = Guid.NewGuid();
        // "tin delta" has another owner, so only the owner filter below leaves it out.
        foreach (var (name, link, favorite) in new[] { ("tin alpha", "/a", true), ("tin beta", "/b", false), ("tin gamma", "/c", true), ("tin delta", "/d", true) })
            await service.SaveAsync(appId, new MyFavoriteEntity { Name = name, LinkUrl = link, IsFavorite = favorite, OwnerId = name == "tin delta" ? Guid.NewGuid() : owner }, owner);
        async Task<List<string>> Names(MyFavoriteQueryModel query) => (await service.GetAllAsync(appId, query)).Content.Select(x => x.Name).ToList();

        // With no sort given, results come in the reverse of the order they were saved.
        Assert.Equal(new[] { "tin delta", "tin gamma", "tin beta", "tin alpha" }, await Names(new()));
        // Terms match case-insensitively and an entry is kept when any term matches: "ALPHA" finds
        // "tin alpha".
        Assert.Equal(new[] { "tin beta", "tin alpha" }, await Names(new() { ListTextSearch = new() { "ALPHA", "beta" } }));
        Assert.Equal(new[] { "tin gamma" }, await Names(new() { FullTextSearch = "gam" }));
        // Both filters apply: delta fails the owner, beta is not a favourite, leaving gamma and
        // alpha.
        Assert.Equal(new[] { "tin gamma", "tin alpha" }, await Names(new() { OwnerId = owner.ToString(), IsFavorite = true }));
        Assert.Equal(new[] { "tin beta" }, await Names(new() { LinkUrl = "/b" }));
        // Sorted by Name the order is alpha, beta, delta, gamma; with 3 per page and pages counted
        // from 1, page 2 holds only gamma.
        var page = await service.GetAllAsync(appId, new() { Sort = "Name", PageSize = 3, CurrentPage = 2 });
        Assert.Equal(new[] { "tin gamma" }, page.Content.Select(x => x.Name));
        // TotalPages rounds up: 4 records at 3 per page give 2 pages.
        Assert.Equal((2, 4, 2), (page.CurrentPage, page.TotalRecords, page.TotalPages));
        // A leading "-" sorts descending, and with no CurrentPage the first page is returned.
        Assert.Equal(new[] { "tin gamma", "tin delta" }, await Names(new() { Sort = "-Name", PageSize = 2 }));
    }

    [Fact]
    public async Task Favorites_SaveUpdatesAndKeepsTenNonFavourites()
    {
        using var scope = host.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IMyFavoriteService>();
        var appId = Guid.NewGuid();
        var actor = Guid.NewGuid();
        // The pinned favourite is saved first, then 11 non-favourites, so 12 entries are saved in
        // all.
        var kept = await service.SaveAsync(appId, new MyFavoriteEntity { Name = "ghim", IsFavorite = true }, actor);
        for (var i = 1; i <= 11; i++)
            await service.SaveAsync(appId, new MyFavoriteEntity { Name = "xem " + i }, actor);

        // Saving with the existing Id updates that entry instead of adding a thirteenth.
        await service.SaveAsync(appId, new MyFavoriteEntity { Id = kept.Id, Name = "ghim mới", IsFavorite = true }, actor);

        var all = (await service.GetAllAsync(appId, new() { PageSize = 50 })).Content.ToList();
        // Only 10 non-favourites are kept: the earliest, "xem 1", is dropped, the favourite is
        // kept, and 11 entries remain.
        Assert.Equal(11, all.Count);
        Assert.DoesNotContain(all, x => x.Name == "xem 1");
        Assert.Equal(10, all.Count(x => !x.IsFavorite));
        Assert.Equal("ghim mới", Assert.Single(all, x => x.IsFavorite).Name);
    }
}
