// Stand-in for the GALREVAN platform (GALREVAN.NewsMng, GALREVAN.SearchService,
// GALREVAN.TrackingMng, GALREVAN.Dictionary): articles, categories, their relations, the search
// index and system parameters, kept in memory per application. Not the platform's code; see
// README.md.
using System.Collections.Concurrent;
using GALREVAN.FileManagementService.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Business.Models.ArticleObjectRelations;
using GALREVAN.NewsMng.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.TrackingMng.Business;
using GALREVAN.Dictionary.SystemParameters.Business;

namespace GALREVAN.NewsMng.Business.Models
{
    /// <summary>
    /// Articles, article relations, categories, search documents and system parameters sit in
    /// concurrent dictionaries keyed by application id. SaveArticlesNodes handles the articles in
    /// list order and writes each article's relations before the article. Without
    /// replaceCurrentRelations, a stored relation survives only when no new one has its ObjectId,
    /// so stored A, B plus new B, C gives A, then the new B and C. GetAllAsync sorts by the
    /// property that Sort names, descending when Sort starts with "-", then pages with page 1 and
    /// size 20 as defaults. PatchWorkflowStateAsync throws for an unknown id; otherwise it runs the
    /// before-save interceptors, saves, then runs the after-save interceptors, each set in
    /// ascending Order.
    /// </summary>
    public class ArticleAuthor
    {
        public string AuthorName { get; set; }
    }

    public class ArticleObjectRelation
    {
        public Guid ArticleId { get; set; }
        public Guid ObjectId { get; set; }
        public string ObjectCode { get; set; }
        public string RelationType { get; set; }
        public bool? IsMainCategory { get; set; }
        public bool? IsPublish { get; set; }
        public DateTime? PublishOnDate { get; set; }
        public DateTime? PublishStartDate { get; set; }
        public DateTime? PublishEndDate { get; set; }
        public RelatedObj RelatedObj { get; set; }
        public RelatedObj RelatedObj2 { get; set; }
    }

    public class ArticleBaseModel
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Type { get; set; }
        public string WorkflowState { get; set; }
        public string SeoUri { get; set; }
        public string Uri { get; set; }
        public bool? IsPublish { get; set; }
        public DateTime? PublishStartDate { get; set; }
        public DateTime? PublishEndDate { get; set; }
        public Guid? MainCategoryId { get; set; }
        public ACLObject ACLObject { get; set; }
        public List<ArticleAuthor> Authors { get; set; }
        public IEnumerable<ArticleObjectRelation> ObjectRelations { get; set; } = new List<ArticleObjectRelation>();
        public List<MetaField> MetadataContentObj { get; set; }
        public bool? IsLocking { get; set; }
        public Guid? LastLockedByUserID { get; set; }
        public DateTime? LastLockedOnDate { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }

    public class ArticleResponseModel : ArticleBaseModel
    {
    }

    public class ArticleUpdateRequestModel : ArticleBaseModel
    {
        public bool? IsBuildRelationForParent { get; set; }
        public bool? IsHotFixed { get; set; }
    }

    public class ArticleQueryModel
    {
        public IEnumerable<Guid> ListId { get; set; }
        public string Type { get; set; }
        public string[] WorkflowStates { get; set; }
        public DateTime? PublishDateFrom { get; set; }
        public DateTime? PublishDateTo { get; set; }
        public bool? IsOwner { get; set; }
        public bool? UseSearchEngine { get; set; }
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
        public string Sort { get; set; }
    }

    public class CategoryBaseModel
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string CompleteCode { get; set; }
        public string CompleteName { get; set; }
        public string CompletePath { get; set; }
        public StatusEnum StatusObj { get; set; }
        public List<MetaField> MetadataContentObjs { get; set; } = new List<MetaField>();
    }
}

namespace GALREVAN.NewsMng.Business.Models.ArticleObjectRelations
{
    public class ArticleObjectRelationResponseModel : ArticleObjectRelation
    {
    }
}

namespace GALREVAN.NewsMng.Entities
{
    public class ArticleCategoryRelationEntity : ArticleObjectRelation
    {
        public Guid ApplicationId { get; set; }
    }
}

namespace GALREVAN.NewsMng.Business.Interceptors
{
    public interface IArticleCategoryRelationAfterSavedInterceptor
    {
        int Order { get; }
        Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> oldRelations,
            IEnumerable<ArticleObjectRelationResponseModel> updatedRelations, RequestUser actor);
    }

    public interface IArticleCategoryRelationAfterDeleteInterceptor
    {
        int Order { get; }
        Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> deletedRelations, RequestUser actor);
    }
}

namespace GALREVAN.NewsMng.SearchBusiness
{
    public interface IArticleIndexer
    {
        Task Index(Guid applicationId, ArticleBaseModel article);
    }

    /// <summary>Hands the article on to the article search index.</summary>
    public class ArticleIndexer : IArticleIndexer
    {
        private readonly ISearchObjectService<ArticleBaseModel> _searchObjectService;

        public ArticleIndexer(ISearchObjectService<ArticleBaseModel> searchObjectService)
        {
            _searchObjectService = searchObjectService;
        }

        public Task Index(Guid applicationId, ArticleBaseModel article)
        {
            return _searchObjectService.IndexAsync(applicationId, new[] { article });
        }
    }
}

namespace GALREVAN.SearchService.Business
{
    public interface ISearchObjectService<T>
    {
        Task IndexAsync(Guid applicationId, IEnumerable<T> objects);
    }

    /// <summary>An in-memory index per application; an object is replaced by the one with its Id.</summary>
    public class InMemorySearchObjectService<T> : ISearchObjectService<T>
    {
        public ConcurrentDictionary<(Guid ApplicationId, Guid Id), T> Documents { get; } = new();

        public Task IndexAsync(Guid applicationId, IEnumerable<T> objects)
        {
            foreach (var item in objects)
            {
                var id = (Guid)typeof(T).GetProperty("Id")!.GetValue(item)!;
                Documents[(applicationId, id)] = item;
            }
            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.TrackingMng.Business
{
    public interface IObjectTrackingService { }

    public class ObjectTrackingService : IObjectTrackingService { }
}

namespace GALREVAN.Dictionary.SystemParameters.Business
{
    public class SysParamModel
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public interface ISysParamService
    {
        Task<SysParamModel> FindByKeyAsync(Guid applicationId, string key);
    }

    public class InMemorySysParamService : ISysParamService
    {
        private readonly ConcurrentDictionary<(Guid, string), SysParamModel> _params = new();

        public Task<SysParamModel> FindByKeyAsync(Guid applicationId, string key)
        {
            _params.TryGetValue((applicationId, key), out var value);
            return Task.FromResult(value);
        }

        /// <summary>For the host: sets a parameter of an application.</summary>
        public void Set(Guid applicationId, string key, string value)
        {
            _params[(applicationId, key)] = new SysParamModel { Key = key, Value = value };
        }
    }
}

namespace GALREVAN.NewsMng.Business
{
    public interface IArticleBeforeSavedInterceptor
    {
        int Order { get; }
        Task Intercept(Guid applicationId, ArticleBaseModel? oldNodeEntity, ArticleBaseModel? updatedNodeEntity, RequestUser actor);
    }

    public interface IArticleAfterSavedInterceptor
    {
        int Order { get; }
        Task Intercept(Guid applicationId, ArticleBaseModel? oldNodeEntity, ArticleBaseModel? updatedNodeEntity, RequestUser actor);
    }

    public interface IArticleAfterDeletedInterceptor { }

    public interface ICategoryAfterSavedInterceptor
    {
        int Order { get; }
        Task Intercept(Guid applicationId, CategoryBaseModel oldNodeEntity, CategoryBaseModel updatedNodeEntity, RequestUser actor);
    }

    public interface IArticleModelFactory { }

    public class ArticleModelFactory : IArticleModelFactory { }

    public interface IArticleRepository
    {
        Task<ArticleResponseModel> SaveAsync(Guid applicationId, ArticleBaseModel article, bool createNewWorkContentVersion, RequestUser actor);
        Task<ArticleResponseModel?> FindAsync(Guid applicationId, Guid id);
        Task<IEnumerable<ArticleResponseModel>> ListAllAsync(Guid applicationId, ArticleQueryModel query);
    }

    /// <summary>Articles per application, keyed by id; stored and returned as copies.</summary>
    public class InMemoryArticleRepository : IArticleRepository
    {
        private readonly ConcurrentDictionary<(Guid, Guid), ArticleResponseModel> _articles = new();

        public Task<ArticleResponseModel> SaveAsync(Guid applicationId, ArticleBaseModel article, bool createNewWorkContentVersion, RequestUser actor)
        {
            var stored = article.AutoMap<ArticleBaseModel, ArticleResponseModel>();
            stored.CreatedOnDate ??= DateTime.UtcNow;
            stored.CreatedByUserId ??= actor.UserId;
            stored.LastModifiedOnDate = DateTime.UtcNow;
            stored.LastModifiedByUserId = actor.UserId;
            _articles[(applicationId, stored.Id)] = stored;
            return Task.FromResult(stored.AutoMap<ArticleResponseModel, ArticleResponseModel>());
        }

        public Task<ArticleResponseModel?> FindAsync(Guid applicationId, Guid id)
        {
            _articles.TryGetValue((applicationId, id), out var article);
            return Task.FromResult(article?.AutoMap<ArticleResponseModel, ArticleResponseModel>());
        }

        /// <summary>Filters on ids, type, workflow states and the publish start date range.</summary>
        public Task<IEnumerable<ArticleResponseModel>> ListAllAsync(Guid applicationId, ArticleQueryModel query)
        {
            var articles = _articles.Where(x => x.Key.Item1 == applicationId).Select(x => x.Value)
                .Where(x => query.ListId == null || query.ListId.Contains(x.Id))
                .Where(x => string.IsNullOrEmpty(query.Type) || x.Type == query.Type)
                .Where(x => query.WorkflowStates == null || query.WorkflowStates.Contains(x.WorkflowState))
                .Where(x => query.PublishDateFrom == null || x.PublishStartDate >= query.PublishDateFrom)
                .Where(x => query.PublishDateTo == null || x.PublishStartDate <= query.PublishDateTo)
                .Select(x => x.AutoMap<ArticleResponseModel, ArticleResponseModel>()).ToList();
            return Task.FromResult<IEnumerable<ArticleResponseModel>>(articles);
        }
    }

    public interface IArticleCategoryRelationRepository
    {
        Task<IEnumerable<ArticleCategoryRelationEntity>> GetByArticleAsync(Guid applicationId, Guid articleId);
        Task SaveAsync(Guid applicationId, Guid articleId, IEnumerable<ArticleCategoryRelationEntity> relations);
    }

    public class InMemoryArticleCategoryRelationRepository : IArticleCategoryRelationRepository
    {
        private readonly ConcurrentDictionary<(Guid, Guid), List<ArticleCategoryRelationEntity>> _relations = new();

        public Task<IEnumerable<ArticleCategoryRelationEntity>> GetByArticleAsync(Guid applicationId, Guid articleId)
        {
            _relations.TryGetValue((applicationId, articleId), out var relations);
            return Task.FromResult<IEnumerable<ArticleCategoryRelationEntity>>(relations?.ToList() ?? new List<ArticleCategoryRelationEntity>());
        }

        public Task SaveAsync(Guid applicationId, Guid articleId, IEnumerable<ArticleCategoryRelationEntity> relations)
        {
            _relations[(applicationId, articleId)] = relations.ToList();
            return Task.CompletedTask;
        }
    }

    public interface ICategoryRepository
    {
        Task<CategoryBaseModel?> FindAsync(Guid applicationId, Guid id);
    }

    public class InMemoryCategoryRepository : ICategoryRepository
    {
        private readonly ConcurrentDictionary<(Guid, Guid), CategoryBaseModel> _categories = new();

        public Task<CategoryBaseModel?> FindAsync(Guid applicationId, Guid id)
        {
            _categories.TryGetValue((applicationId, id), out var category);
            return Task.FromResult(category);
        }

        /// <summary>For the host: adds or replaces a category of an application.</summary>
        public void Save(Guid applicationId, CategoryBaseModel category)
        {
            _categories[(applicationId, category.Id)] = category;
        }
    }

    public interface IArticleService
    {
        Task<Pagination<ArticleResponseModel>> GetAllAsync(Guid applicationId, ArticleQueryModel query);
        Task<ArticleResponseModel?> FindAsync(Guid applicationId, Guid id);
        Task<IEnumerable<ArticleResponseModel>> SaveArticlesNodes(Guid applicationId, List<ArticleUpdateRequestModel> articlesList,
            bool createNewWorkContentVersion, bool replaceCurrentRelations, RequestUser actor);
        Task<ArticleResponseModel?> CheckLockAsync(Guid applicationId, Guid id, RequestUser actor);
        Task<ArticleResponseModel> LockAsync(Guid applicationId, Guid id, RequestUser actor);
        Task<ArticleResponseModel?> UnLockAsync(Guid applicationId, Guid id, RequestUser actor);
        Task<ArticleResponseModel> PatchWorkflowStateAsync(Guid applicationId, Guid id, string workflowState, RequestUser actor);
    }

    public class ArticleService : IArticleService
    {
        private readonly IArticleRepository _articleRepository;
        private readonly IArticleCategoryRelationRepository _categoryRelationRepository;
        private readonly IEnumerable<IArticleBeforeSavedInterceptor> _beforeSavedInterceptors;
        private readonly IEnumerable<IArticleAfterSavedInterceptor> _afterSavedInterceptors;
        private readonly IMetadataService _metadataService;

        public ArticleService(IArticleRepository articleRepository, IArticleModelFactory articleModelFactory,
            IArticleCategoryRelationRepository categoryRelationRepository, IWorkContentService workContentService,
            ISysParamService sysParamService, IObjectTrackingService objectTrackingService,
            IEnumerable<IArticleBeforeSavedInterceptor> articleBeforeSavedInterceptors,
            IEnumerable<IArticleAfterSavedInterceptor> articleAfterSavedInterceptors,
            IEnumerable<IArticleAfterDeletedInterceptor> articleAfterDeletedInterceptors,
            IMetadataService metadataService, ISearchObjectService<ArticleBaseModel> searchObjectService)
        {
            _articleRepository = articleRepository;
            _categoryRelationRepository = categoryRelationRepository;
            _beforeSavedInterceptors = articleBeforeSavedInterceptors;
            _afterSavedInterceptors = articleAfterSavedInterceptors;
            _metadataService = metadataService;
        }

        /// <summary>Repository filters, then sorts by the Sort property ("-" descending) and pages.</summary>
        public virtual async Task<Pagination<ArticleResponseModel>> GetAllAsync(Guid applicationId, ArticleQueryModel query)
        {
            var articles = await _articleRepository.ListAllAsync(applicationId, query);
            if (!string.IsNullOrEmpty(query.Sort))
            {
                var property = typeof(ArticleResponseModel).GetProperty(query.Sort.TrimStart('-'))!;
                articles = query.Sort.StartsWith('-')
                    ? articles.OrderByDescending(x => property.GetValue(x))
                    : articles.OrderBy(x => property.GetValue(x));
            }
            return Pagination<ArticleResponseModel>.Create(articles, query.CurrentPage ?? 1, query.PageSize ?? 20);
        }

        /// <summary>The stored article with its lock state read from its metadata.</summary>
        public virtual async Task<ArticleResponseModel?> FindAsync(Guid applicationId, Guid id)
        {
            var article = await _articleRepository.FindAsync(applicationId, id);
            if (article == null)
                return null;
            foreach (var meta in await _metadataService.ListAllAsync(applicationId, id, false))
            {
                if (meta.MetaFieldName == "IsLocking")
                    article.IsLocking = meta.BooleanValue;
                else if (meta.MetaFieldName == "LastLockedByUserID")
                    article.LastLockedByUserID = meta.GuidValue;
                else if (meta.MetaFieldName == "LastLockedOnDate")
                    article.LastLockedOnDate = meta.DateTimeValue;
            }
            return article;
        }

        /// <summary>Stores the article's relations, replacing the current ones or merging by category.</summary>
        public virtual async Task HandleSaveArticleRelations(Guid applicationId, ArticleBaseModel article, bool replaceCurrentRelations, RequestUser actor)
        {
            var relations = (article.ObjectRelations ?? Enumerable.Empty<ArticleObjectRelation>())
                .Select(x => x.AutoMap<ArticleObjectRelation, ArticleCategoryRelationEntity>()).ToList();
            relations.ForEach(x => { x.ArticleId = article.Id; x.ApplicationId = applicationId; });
            if (!replaceCurrentRelations)
            {
                var kept = (await _categoryRelationRepository.GetByArticleAsync(applicationId, article.Id))
                    .Where(x => relations.All(r => r.ObjectId != x.ObjectId));
                relations = kept.Concat(relations).ToList();
            }
            await _categoryRelationRepository.SaveAsync(applicationId, article.Id, relations);
        }

        public virtual async Task<IEnumerable<ArticleResponseModel>> SaveArticlesNodes(Guid applicationId, List<ArticleUpdateRequestModel> articlesList,
            bool createNewWorkContentVersion, bool replaceCurrentRelations, RequestUser actor)
        {
            var result = new List<ArticleResponseModel>();
            foreach (var article in articlesList)
            {
                await HandleSaveArticleRelations(applicationId, article, replaceCurrentRelations, actor);
                result.Add(await _articleRepository.SaveAsync(applicationId, article, createNewWorkContentVersion, actor));
            }
            return result;
        }

        public virtual Task<ArticleResponseModel?> CheckLockAsync(Guid applicationId, Guid id, RequestUser actor) => FindAsync(applicationId, id);

        public virtual Task<ArticleResponseModel> LockAsync(Guid applicationId, Guid id, RequestUser actor) => throw new NotSupportedException();

        public virtual Task<ArticleResponseModel?> UnLockAsync(Guid applicationId, Guid id, RequestUser actor) => throw new NotSupportedException();

        /// <summary>
        /// The platform's workflow patch: before-save interceptors (old, new), save, after-save
        /// interceptors, each set in ascending Order.
        /// </summary>
        public virtual async Task<ArticleResponseModel> PatchWorkflowStateAsync(Guid applicationId, Guid id, string workflowState, RequestUser actor)
        {
            var oldArticle = await _articleRepository.FindAsync(applicationId, id)
                ?? throw new ArgumentException("ArticleNotFound");
            var updated = oldArticle.AutoMap<ArticleResponseModel, ArticleResponseModel>();
            updated.WorkflowState = workflowState;
            foreach (var interceptor in _beforeSavedInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(applicationId, oldArticle, updated, actor);
            var saved = await _articleRepository.SaveAsync(applicationId, updated, false, actor);
            foreach (var interceptor in _afterSavedInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(applicationId, oldArticle, saved, actor);
            return saved;
        }
    }
}
