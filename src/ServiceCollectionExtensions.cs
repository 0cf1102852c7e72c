/*
 * Registers the news module's services into the dependency injection container, replacing several
 * platform services and adding interceptors alongside any already present. Replacement relies on
 * RemoveAllServiceByType running before the new registration. As a result, resolving the interface
 * yields the module's class, and an injected IEnumerable of it holds only that one. Interceptor
 * interfaces are not cleared, so their registrations add to whatever is already registered.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Data;
using System.Linq;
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

namespace GALREVAN.News.Business
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the news module into the platform: its services, the platform defaults it
        /// replaces (each removed first, so the type resolves to the module's class once) and its
        /// interceptors.
        /// </summary>
        public static IServiceCollection AddNewsBusiness(this IServiceCollection services)
        {
            // Interceptors, ClearCacheService and the thumbnail processor take a plain HttpClient.
            services.AddHttpClient();
            // Each request for HttpClient gets a fresh default client from IHttpClientFactory,
            // while the factory manages the underlying handlers.
            services.AddTransient(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient());

            services.AddTransient<IArticleCommunicationService, ArticleCommunicationService>();
            services.AddTransient<IArticleCrawlImageService, ArticleCrawlImageService>();
            services.AddTransient<IClearCacheService, ClearCacheService>();
            services.AddTransient<ISetAclArticleBeforePatchService, SetAclArticleBeforePatchService>();
            services.AddTransient<INewspaperRightService, NewspaperRightService>();
            services.AddTransient<ISitemapService, SitemapService>();

            // Without the removal both registrations would stay: a single resolve would return the
            // last one, but injected collections would get both implementations.
            services.RemoveAllServiceByType<IArticleService>().AddTransient<IArticleService, ArticleExtendService>();
            services.RemoveAllServiceByType<INodeService>().AddTransient<INodeService, NewsNodeService>();
            // Unlike the other replacements this one is scoped, giving one instance per scope
            // instead of one per resolve.
            services.RemoveAllServiceByType<IMyFavoriteService>().AddScoped<IMyFavoriteService, NewsMyFavoriteServiceExtend>();
            services.RemoveAllServiceByType<IFileStorageProvider>().AddTransient<IFileStorageProvider, NewsFileStorageProvider>();
            services.RemoveAllServiceByType<ILoggingService>().AddTransient<ILoggingService, NewsSqlServerLogService>();
            services.RemoveAllServiceByType<INodeImageThumbnailProcessor>().AddTransient<INodeImageThumbnailProcessor, NewsNodeImageThumbnailProcessorExtend>();
            services.RemoveAllServiceByType<IImageThumbnailProcessor>().AddTransient<IImageThumbnailProcessor, ExtendImageThumbnailProcessor>();

            // Several implementations of one interceptor interface all resolve, in registration
            // order, when the interface is injected as an IEnumerable, as NewsNodeService does
            // with its node interceptors.
            services.AddTransient<IApplicationAfterSavedInterceptor, CreateNewsRightsForNewApplicationInterceptor>();
            services.AddTransient<IApplicationAfterSavedInterceptor, CreateNewsRolesForNewApplicationInterceptor>();
            services.AddTransient<IArticleBeforeSavedInterceptor, SetAclArticleBeforePatchStateInterceptor>();
            services.AddTransient<IArticleAfterSavedInterceptor, NotificationArticleAfterPatchStateSavedInterceptor>();
            services.AddTransient<IArticleAfterSavedInterceptor, SendEmailArticleAfterPatchStateSaveInterceptor>();
            services.AddTransient<IArticleAfterSavedInterceptor, GenerateHtmlArticleAfterSavedInterceptor>();
            services.AddTransient<IArticleCategoryRelationAfterSavedInterceptor, GenerateHtmlArticleRelationAfterSavedInterceptor>();
            services.AddTransient<IArticleCategoryRelationAfterSavedInterceptor, IndexArticleAfterSaveRelation>();
            services.AddTransient<IArticleCategoryRelationAfterDeleteInterceptor, GenerateHtmlArticleRelationAfterDeleteInterceptor>();
            services.AddTransient<IArticleCategoryRelationAfterDeleteInterceptor, IndexArticleAfterDeleteRelation>();
            services.AddTransient<ICategoryAfterSavedInterceptor, GenerateHtmlArticleNewspaperAfterSavedInterceptor>();

            return services;
        }

        /// <summary>
        /// Removes every descriptor whose ServiceType is exactly T, whatever its lifetime or
        /// implementation, and returns the same collection so a registration can be chained. With
        /// no match the collection is left as it was.
        /// </summary>
        public static IServiceCollection RemoveAllServiceByType<T>(this IServiceCollection services)
        {
            // A read-only collection is rejected up front with System.Data's ReadOnlyException.
            if (services.IsReadOnly)
            {
                throw new ReadOnlyException("services is read only");
            }

            var descriptors = services
                .Where(descriptor => descriptor.ServiceType == typeof(T)).ToList();

            if (descriptors.Any())
            {
                // Removal walks the materialised list rather than services itself, because
                // removing from a collection while enumerating it would throw.
                foreach (var descriptor in descriptors.ToArray())
                {
                    services.Remove(descriptor);
                }
            }

            return services;
        }
    }
}
