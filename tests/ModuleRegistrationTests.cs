/*
 * These checks confirm, on the running PlatformHost, that the news module's registrations win over
 * the platform's. For each service interface, exactly one implementation must resolve and it must
 * be the news type, so a registration that was added next to a platform default instead of
 * replacing it fails. Interceptor lists are compared as ordered type sequences, which pins both
 * which interceptors exist and the order their Order values give them.
 */
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.ImageThumbnailGenerator;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.Images;
using GALREVAN.Framework.Logging;
using GALREVAN.News.AdminApis;
using GALREVAN.News.Business.Extend;
using GALREVAN.News.Business.Interceptors;
using GALREVAN.News.Business.Rights;
using GALREVAN.News.Business.SitemapGenerators;
using GALREVAN.News.NodeImageThumbnailProcessor;
using GALREVAN.News.SaveBusiness.Interceptors;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Interceptors;
using GALREVAN.PersonalizationService.Business.MyFavorite;

namespace GALREVAN.News.Business.Tests;

[Collection("platform")]
public class ModuleRegistrationTests(PlatformHost host)
{
    [Fact]
    public void AddNewsBusiness_ReplacesPlatformDefaultsAndAddsAllInterceptors()
    {
        // Services are resolved from a scope so that scoped registrations can be resolved as well
        // as singletons.
        using var scope = host.Services.CreateScope();
        var services = scope.ServiceProvider;

        // GetServices returns every registration for the interface, so Assert.Single fails when a
        // platform default is still present beside the news one.
        void Single<TService, TImplementation>()
        {
            var all = services.GetServices<TService>().ToList();
            Assert.Single(all);
            Assert.IsType<TImplementation>(all[0]);
        }

        Single<IArticleCommunicationService, ArticleCommunicationService>();
        Single<IArticleCrawlImageService, ArticleCrawlImageService>();
        Single<IClearCacheService, ClearCacheService>();
        Single<ISetAclArticleBeforePatchService, SetAclArticleBeforePatchService>();
        Single<INewspaperRightService, NewspaperRightService>();
        Single<ISitemapService, SitemapService>();
        Single<IArticleService, ArticleExtendService>();
        Single<INodeService, NewsNodeService>();
        Single<IMyFavoriteService, NewsMyFavoriteServiceExtend>();
        Single<IFileStorageProvider, NewsFileStorageProvider>();
        Single<ILoggingService, NewsSqlServerLogService>();
        Single<INodeImageThumbnailProcessor, NewsNodeImageThumbnailProcessorExtend>();
        Single<IImageThumbnailProcessor, ExtendImageThumbnailProcessor>();

        // Sorting by Order before comparing makes the expected array the run order, not the
        // registration order.
        Assert.Equal(new[] { typeof(CreateNewsRightsForNewApplicationInterceptor), typeof(CreateNewsRolesForNewApplicationInterceptor) },
            services.GetServices<IApplicationAfterSavedInterceptor>().OrderBy(x => x.Order).Select(x => x.GetType()));
        Assert.IsType<SetAclArticleBeforePatchStateInterceptor>(Assert.Single(services.GetServices<IArticleBeforeSavedInterceptor>()));
        Assert.Equal(new[] { typeof(GenerateHtmlArticleAfterSavedInterceptor), typeof(NotificationArticleAfterPatchStateSavedInterceptor), typeof(SendEmailArticleAfterPatchStateSaveInterceptor) },
            services.GetServices<IArticleAfterSavedInterceptor>().OrderBy(x => x.Order).Select(x => x.GetType()));
        Assert.Equal(new[] { typeof(GenerateHtmlArticleRelationAfterSavedInterceptor), typeof(IndexArticleAfterSaveRelation) },
            services.GetServices<IArticleCategoryRelationAfterSavedInterceptor>().OrderBy(x => x.Order).Select(x => x.GetType()));
        // ThenBy on the type name keeps the sequence fixed even when two interceptors share an
        // Order value.
        Assert.Equal(new[] { typeof(GenerateHtmlArticleRelationAfterDeleteInterceptor), typeof(IndexArticleAfterDeleteRelation) },
            services.GetServices<IArticleCategoryRelationAfterDeleteInterceptor>().OrderBy(x => x.Order).ThenBy(x => x.GetType().Name).Select(x => x.GetType()));
        Assert.IsType<GenerateHtmlArticleNewspaperAfterSavedInterceptor>(Assert.Single(services.GetServices<ICategoryAfterSavedInterceptor>()));
    }
}
