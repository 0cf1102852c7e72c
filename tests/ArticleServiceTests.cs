/*
 * Tests the news module's article service on the in-memory platform: saving articles with their
 * category relations, the relation added for a parent category, the hot-fix metadata flag, and the
 * article edit lock with the log entries it writes. Each test uses a fresh application id, so data
 * in the shared singleton stores does not mix between tests. Lock state and log entries are polled
 * with PlatformHost.WaitUntil rather than read once right after the call.
 */
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Framework.Logging.Providers.SqlServer;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.SearchService.Business;

namespace GALREVAN.News.Business.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another. Through the constructor parameter, the
/// "platform" collection gives every test class in it the same PlatformHost.
/// </summary>
[Collection("platform")]
public class ArticleServiceTests(PlatformHost host)
{
    /// <summary>
    /// The acting user for most calls. Its UserName "an" is the name the lock tests expect in log
    /// messages, such as "Bởi an" and "Bởi: anArticleNotFound".
    /// </summary>
    private readonly RequestUser _actor = new() { UserId = Guid.NewGuid(), UserName = "an", FullName = "Nguyễn An", ListRoles = { "PV_PHONG_KINHTE" } };

    /// <summary>
    /// Each call gives a new article Id with one relation to the given category, flagged both main
    /// and published. IsBuildRelationForParent is what the tests rely on to get the extra relation
    /// for the category's parent.
    /// </summary>
    private static ArticleUpdateRequestModel Article(CategoryBaseModel category) => new()
    {
        Id = Guid.NewGuid(),
        Title = "Trận chung kết",
        Type = "news-article",
        IsBuildRelationForParent = true,
        ObjectRelations = new List<ArticleObjectRelation>
        {
            new() { ObjectId = category.Id, ObjectCode = category.Code, RelationType = "Article-Category", IsMainCategory = true, IsPublish = true }
        }
    };

    /// <summary>
    /// Returns the relation codes in the order the repository gives them. Assert.Equal compares
    /// these lists item by item, so both the order and the count matter: a duplicated parent
    /// relation would fail the test.
    /// </summary>
    private async Task<List<string>> StoredRelationCodes(Guid appId, Guid articleId)
    {
        return (await host.Get<IArticleCategoryRelationRepository>().GetByArticleAsync(appId, articleId)).Select(x => x.ObjectCode).ToList();
    }

    /// <summary>Saves "bong-da" under the parent "the-thao" (id parentId).</summary>
    private CategoryBaseModel SaveFootballCategory(Guid appId, Guid parentId)
    {
        // The parent relation the first test expects comes from the parent's segment of these
        // paths. For "tin-tuc/the-thao/bong-da" and "Tin tức/Thể thao/Bóng đá" that is code
        // "the-thao" and name "Thể thao", with ObjectId parentId, the middle part of CompletePath.
        var category = new CategoryBaseModel
        {
            Id = Guid.NewGuid(), ParentId = parentId, Code = "bong-da", Type = "news-category",
            CompleteCode = "tin-tuc/the-thao/bong-da", CompleteName = "Tin tức/Thể thao/Bóng đá", CompletePath = $"root/{parentId}/self"
        };
        // Saved through the concrete store class. It is registered as the same singleton instance
        // that serves ICategoryRepository, so the service sees this category.
        host.Get<InMemoryCategoryRepository>().Save(appId, category);
        return category;
    }

    [Fact]
    public async Task SaveArticlesNodes_AddsTheParentCategoryRelationOnceAndReportsHotFix()
    {
        var appId = Guid.NewGuid();
        var parentId = Guid.NewGuid();
        var category = SaveFootballCategory(appId, parentId);
        var article = Article(category);
        article.IsHotFixed = true;
        var service = host.Get<IArticleService>();

        // Assert.Single checks that saving one article returns exactly one result. That result is
        // kept so the metadata check further down can read it.
        var saved = Assert.Single(await service.SaveArticlesNodes(appId, new() { article }, false, true, _actor));
        // A second save of the same article must not add a second parent relation. The list check
        // below would then show three codes instead of two.
        await service.SaveArticlesNodes(appId, new() { article }, false, true, _actor);

        Assert.Equal(new[] { "bong-da", "the-thao" }, await StoredRelationCodes(appId, article.Id));
        var parent = (await host.Get<IArticleCategoryRelationRepository>().GetByArticleAsync(appId, article.Id)).Single(x => x.ObjectCode == "the-thao");
        Assert.Equal(parentId, parent.ObjectId);
        Assert.False(parent.IsMainCategory);
        Assert.Equal("Thể thao", parent.RelatedObj2.ObjectName);
        Assert.Equal(parentId.ToString(), parent.RelatedObj2.ObjectId);
        // The hot-fix flag is stored as the text "True" in the saved article's content metadata.
        Assert.Equal("True", saved.MetadataContentObj.GetMetaFieldValue("IsHotFixed"));
        Assert.Equal("Trận chung kết", (await host.Get<IArticleRepository>().FindAsync(appId, article.Id))!.Title);
    }

    [Fact]
    public async Task SaveArticlesNodes_RootCategoryAddsNoRelation_AndNoHotFixAddsNoField()
    {
        var appId = Guid.NewGuid();
        // A category with no ParentId and only two segments in CompleteCode. The test expects no
        // parent relation for it.
        var category = new CategoryBaseModel { Id = Guid.NewGuid(), Code = "thoi-su", CompleteCode = "tin-tuc/thoi-su", CompleteName = "Tin tức/Thời sự", CompletePath = "a/b" };
        host.Get<InMemoryCategoryRepository>().Save(appId, category);
        var article = Article(category);

        var saved = Assert.Single(await host.Get<IArticleService>().SaveArticlesNodes(appId, new() { article }, false, true, _actor));

        Assert.Equal(new[] { "thoi-su" }, await StoredRelationCodes(appId, article.Id));
        // When IsHotFixed is not set, the field is missing altogether (null), not stored as
        // "False".
        Assert.Null(saved.MetadataContentObj.GetMetaFieldValue("IsHotFixed"));
    }

    [Fact]
    public async Task SaveArticlesNodes_OnlyMainCategoryIdOrAMissingCategory_StillSaves()
    {
        var appId = Guid.NewGuid();
        var parentId = Guid.NewGuid();
        var category = SaveFootballCategory(appId, parentId);
        // This article has no relation list, only MainCategoryId. The test expects just the parent
        // relation "the-thao", and no relation to "bong-da" itself.
        var byId = new ArticleUpdateRequestModel { Id = Guid.NewGuid(), Title = "Theo id", IsBuildRelationForParent = true, MainCategoryId = category.Id, ObjectRelations = null! };
        var unflagged = Article(category);
        unflagged.MainCategoryId = category.Id;
        // Here the relation is not flagged as main, but MainCategoryId points at it. Both
        // "bong-da" and its parent are still expected.
        unflagged.ObjectRelations.First().IsMainCategory = false;
        // This category was never saved to the store. Its relation is kept as given, with no
        // parent added, and the save of the other articles in the same call still goes through.
        var missing = Article(new CategoryBaseModel { Id = Guid.NewGuid(), Code = "da-xoa" });

        await host.Get<IArticleService>().SaveArticlesNodes(appId, new() { byId, unflagged, missing }, false, true, _actor);

        Assert.Equal(new[] { "the-thao" }, await StoredRelationCodes(appId, byId.Id));
        Assert.Equal(new[] { "bong-da", "the-thao" }, await StoredRelationCodes(appId, unflagged.Id));
        Assert.Equal(new[] { "da-xoa" }, await StoredRelationCodes(appId, missing.Id));
    }

    [Fact]
    public async Task CheckLock_LocksForTheFirstUser_UnlocksForTheHolder_AndExpiresForOthers()
    {
        var appId = Guid.NewGuid();
        // The article is written straight to the repository, so it starts with no lock.
        var article = await host.Get<IArticleRepository>().SaveAsync(appId, new ArticleBaseModel { Id = Guid.NewGuid(), Title = "Bài khóa" }, false, _actor);
        var other = new RequestUser { UserId = Guid.NewGuid(), UserName = "binh", ListRoles = { "BIEN_TAP_VIEN" } };
        var service = host.Get<IArticleService>();
        // True only once the stored article shows a lock held by the given user.
        async Task<bool> LockedBy(RequestUser user)
        {
            var found = await service.FindAsync(appId, article.Id);
            return found!.IsLocking == true && found.LastLockedByUserID == user.UserId;
        }

        // The first check by a user on an unlocked article reports IsLocking true and stores a
        // lock for that user.
        var first = await service.CheckLockAsync(appId, article.Id, _actor);
        Assert.True(first!.IsLocking);
        await PlatformHost.WaitUntil(() => LockedBy(_actor).Result);

        // Another user checking sees the article as locked, and sees who holds the lock.
        var seenByOther = await service.CheckLockAsync(appId, article.Id, other);
        Assert.True(seenByOther!.IsLocking);
        Assert.Equal(_actor.UserId, seenByOther.LastLockedByUserID);

        // A check by the lock holder reports false and clears the stored lock.
        var byHolder = await service.CheckLockAsync(appId, article.Id, _actor);
        Assert.False(byHolder!.IsLocking);
        await PlatformHost.WaitUntil(() => service.FindAsync(appId, article.Id).Result!.IsLocking == false);

        await service.LockAsync(appId, article.Id, _actor);
        // The test lowers this application's time-to-lock-article to "1" and then waits 1.1 s. The
        // point is that the lock taken just above has expired when the other user checks.
        host.Get<InMemorySysParamService>().Set(appId, "time-to-lock-article", "1");
        await Task.Delay(1100);
        // The expired lock is reported as not locking for the other user, who then becomes the new
        // holder.
        var takeOver = await service.CheckLockAsync(appId, article.Id, other);
        Assert.False(takeOver!.IsLocking);
        await PlatformHost.WaitUntil(() => LockedBy(other).Result);

        // The article must be in the search index, stored under the key (application id, article
        // id).
        Assert.Contains(host.Get<InMemorySearchObjectService<ArticleBaseModel>>().Documents.Keys, x => x == (appId, article.Id));
        var log = host.Get<InMemorySqlServerLogRepository>().Entries;
        // The test waits for at least seven log entries for this application before checking the
        // three messages below. The lock and unlock messages are matched by their start only.
        await PlatformHost.WaitUntil(() => log.Count(x => x.ApplicationId == appId) >= 7);
        Assert.Contains(log, x => x.ApplicationId == appId && x.Message.StartsWith("Khóa Tin bài Bài khóa - Bởi an"));
        Assert.Contains(log, x => x.ApplicationId == appId && x.Message.StartsWith("Mở khóa Tin bài Bài khóa - Bởi an"));
        Assert.Contains(log, x => x.ApplicationId == appId && x.Message == "Kiểm tra khóa tin bài Bài khóa - Bởi: binh");
    }

    [Fact]
    public async Task CheckLock_UnknownArticleGivesNull_AndLogsTheFailedCheck()
    {
        var appId = Guid.NewGuid();
        var id = Guid.NewGuid();
        var service = host.Get<IArticleService>();

        // An unknown article id gives null from the check. Locking an unknown id returns without
        // throwing.
        Assert.Null(await service.CheckLockAsync(appId, id, _actor));
        await service.LockAsync(appId, id, _actor);

        var log = host.Get<InMemorySqlServerLogRepository>().Entries;
        // The failed check is logged with the article id in place of a title, and with
        // "ArticleNotFound" written right after the user name.
        await PlatformHost.WaitUntil(() => log.Any(x => x.ApplicationId == appId && x.Message == $"Kiểm tra khóa tin bài {id} - Bởi: anArticleNotFound"));
    }
}
