// Stand-in for the GALREVAN platform: registers the platform's own services and defaults, as the
// platform does before it loads a module such as the news module. Not the platform's code; see
// README.md.
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.ApplicationMng.Business;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.EmailService.Business;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.ImageThumbnailGenerator;
using GALREVAN.FileManagementService.ImageThumbnailGenerator.Implement;
using GALREVAN.FileManagementService.StorageProviders.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Images;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Providers.SqlServer;
using GALREVAN.Identity.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.SearchBusiness;
using GALREVAN.NotificationService.Sender;
using GALREVAN.PersonalizationService.Business.MyFavorite;
using GALREVAN.PersonalizationService.DB;
using GALREVAN.PortalMng.Business;
using GALREVAN.SearchService.Business;
using GALREVAN.TrackingMng.Business;
using GALREVAN.UrlMng.Business;
using GALREVAN.UsersMng.ImportExportBusiness;

namespace GALREVAN.Framework
{
    public static class PlatformServiceCollectionExtensions
    {
        /// <summary>
        /// The platform's services: in-memory stores as singletons (each also under its own class,
        /// so the host and Hangfire's activator reach the same instance), and the platform's
        /// defaults that a module may replace.
        /// </summary>
        public static IServiceCollection AddGalrevanPlatform(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddHttpClient();
            services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection("FileSettings").Get<FileSettings>() ?? new FileSettings());
            services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection("ThumbnailConfiguration").Get<ThumbnailConfiguration>() ?? new ThumbnailConfiguration());

            services.AddStore<InMemoryMetadataService, IMetadataService>();
            services.AddStore<InMemoryCacheService, ICacheService>();
            services.AddStore<InMemorySqlServerLogRepository, ISqlServerLogRepository>();
            services.AddStore<InMemoryNodeRepository, INodeRepository>();
            services.AddStore<InMemoryFileRepository, IFileRepository>();
            services.AddStore<InMemoryArticleRepository, IArticleRepository>();
            services.AddStore<InMemoryArticleCategoryRelationRepository, IArticleCategoryRelationRepository>();
            services.AddStore<InMemoryCategoryRepository, ICategoryRepository>();
            services.AddStore<InMemorySearchObjectService<ArticleBaseModel>, ISearchObjectService<ArticleBaseModel>>();
            services.AddStore<InMemorySysParamService, ISysParamService>();
            services.AddStore<InMemoryIdentityStore, IRightRepository, IRoleService, IUserService, IUserMapRoleService>();
            services.AddStore<JsonImportExportService, IRightImportExportService, IRoleImportExportService>();
            services.AddStore<InMemoryPortalSettingService, IPortalSettingService>();
            services.AddStore<InMemoryUrlMngRepository, IUrlMngRepository, IUrlMngService>();
            services.AddStore<InMemoryNotificationSender, INotificationSender>();
            services.AddStore<OutboxEmailService, IEmailService>();
            services.AddSingleton<ApplicationService>();

            services.AddTransient<IWorkContentService, WorkContentService>();
            services.AddTransient<IPermissionValidatorResolver, PermissionValidatorResolver>();
            services.AddTransient<IObjectTrackingService, ObjectTrackingService>();
            services.AddTransient<IArticleModelFactory, ArticleModelFactory>();
            services.AddTransient<IArticleIndexer, ArticleIndexer>();
            services.AddTransient<IFileValidator, ImageFileValidator>();
            services.AddTransient<IFileService, FileService>();

            // Defaults a module may replace.
            services.AddTransient<IArticleService, ArticleService>();
            services.AddTransient<INodeService, NodeService>();
            services.AddTransient<IFileStorageProvider, FileStorageProvider>();
            services.AddTransient<ILoggingService, SqlServerLogService>();
            services.AddTransient<INodeImageThumbnailProcessor, NodeImageThumbnailProcessor>();
            services.AddTransient<IImageThumbnailProcessor, ImageThumbnailProcessor>();
            services.AddScoped<IMyFavoriteService, MyFavoriteService>();

            // Favourites live in an SQLite database in memory, open for the container's lifetime.
            services.AddSingleton(_ =>
            {
                var connection = new SqliteConnection("Data Source=:memory:");
                connection.Open();
                return connection;
            });
            services.AddDbContext<PersonalizationServiceDbContext>((sp, options) => options.UseSqlite(sp.GetRequiredService<SqliteConnection>()));
            return services;
        }

        private static void AddStore<TStore, TService>(this IServiceCollection services)
            where TStore : class, TService where TService : class
        {
            services.AddSingleton<TStore>();
            services.AddSingleton<TService>(sp => sp.GetRequiredService<TStore>());
        }

        private static void AddStore<TStore, TService1, TService2>(this IServiceCollection services)
            where TStore : class, TService1, TService2 where TService1 : class where TService2 : class
        {
            services.AddStore<TStore, TService1>();
            services.AddSingleton<TService2>(sp => sp.GetRequiredService<TStore>());
        }

        private static void AddStore<TStore, TService1, TService2, TService3, TService4>(this IServiceCollection services)
            where TStore : class, TService1, TService2, TService3, TService4
            where TService1 : class where TService2 : class where TService3 : class where TService4 : class
        {
            services.AddStore<TStore, TService1, TService2>();
            services.AddSingleton<TService3>(sp => sp.GetRequiredService<TStore>());
            services.AddSingleton<TService4>(sp => sp.GetRequiredService<TStore>());
        }
    }
}
