/*
 * Extends the base article service with two behaviours: attaching a parent-category relation to
 * articles, and an edit lock kept in per-article metadata. SaveArticlesNodes sends each article
 * through relation handling, either plain or parent-aware, before saving it. CheckLockAsync
 * decides whether to lock, unlock or hand over the lock. It replies at once and queues LockAsync
 * or UnLockAsync as Hangfire background jobs. Those jobs write the IsLocking, LastLockedByUserID
 * and LastLockedOnDate metadata fields and re-index the article. Every lock operation builds a
 * message that HandleLockLogging writes to the activity log, whether the operation succeeds or
 * fails.
 */
using Hangfire;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Logging;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Entities;
using GALREVAN.NewsMng.SearchBusiness;
using GALREVAN.SearchService.Business;
using GALREVAN.TrackingMng.Business;
using System.Text;

namespace GALREVAN.News.Business.Extend
{
    public class ArticleExtendService : ArticleService, IArticleService
    {
        private readonly IArticleRepository _articleRepository;
        private readonly ICategoryRepository _categoryRepository;
        private readonly IMetadataService _metadataService;
        private readonly ISysParamService _sysParamService;
        private readonly ILoggingService _loggingService;
        private readonly IArticleIndexer _articleIndexer;
        private readonly ISearchObjectService<ArticleBaseModel> _searchObjectArticleService;

        /// <summary>
        /// Most dependencies go to the base service. The category repository, indexer and logging
        /// service are kept only by this class, for parent relations, re-indexing and lock logging.
        /// </summary>
        public ArticleExtendService(IArticleRepository articleRepository,
            IArticleModelFactory articleModelFactory,
            IArticleCategoryRelationRepository categoryRelationRepository,
            IWorkContentService workContentService,
            ISysParamService sysParamService,
            ILoggingService loggingService,
            IObjectTrackingService objectTrackingService ,
            ICategoryRepository categoryRepository,
            IArticleIndexer articleIndexer,
            IEnumerable<IArticleBeforeSavedInterceptor> articleBeforeSavedInterceptors,
            IEnumerable<IArticleAfterSavedInterceptor> articleAfterSavedInterceptors,
            IEnumerable<IArticleAfterDeletedInterceptor> articleAfterDeletedInterceptors,
            IMetadataService metadataService,
            ISearchObjectService<ArticleBaseModel> searchObjectArticleService)
            : base(articleRepository, articleModelFactory, categoryRelationRepository, 
                  workContentService,
                  sysParamService,
                  objectTrackingService,
                  articleBeforeSavedInterceptors,
                  articleAfterSavedInterceptors,
                  articleAfterDeletedInterceptors,
                  metadataService,
                  searchObjectArticleService)
        {
            _articleRepository = articleRepository;
            _categoryRepository = categoryRepository;
            _searchObjectArticleService = searchObjectArticleService;
            _metadataService = metadataService;
            _articleIndexer = articleIndexer;
            _loggingService = loggingService;
            _sysParamService = sysParamService;
        }
        /// <summary>
        /// Handles each article in list order: its relations first, then the save. Returns the
        /// saved models in the same order as the input.
        /// </summary>
        public async override Task<IEnumerable<ArticleResponseModel>> SaveArticlesNodes(
            Guid applicationId,
            List<ArticleUpdateRequestModel> articlesList,
            bool createNewWorkContentVersion,
            bool replaceCurrentRelations,
            RequestUser actor)
        {
            var result = new List<ArticleResponseModel>();

            foreach (var article in articlesList)
            {
                // Only an explicit true takes the parent-aware path. Null or false uses the
                // inherited relation handling unchanged.
                if (article.IsBuildRelationForParent == true)
                {
                    await HandleSaveArticleRelationsForParent(
                        applicationId, 
                         article, 
                         replaceCurrentRelations, 
                         actor);
                }
                else
                {
                    await HandleSaveArticleRelations(applicationId, article, replaceCurrentRelations, actor);
                }

               
                // Relations are prepared before the save, so any parent relation added by
                // HandleSaveArticleRelationsForParent is already on the article passed to
                // SaveAsync.
                var savedArticle = await _articleRepository.SaveAsync(applicationId, article, createNewWorkContentVersion ,actor);
                // The IsHotFixed entry is added to the returned model after SaveAsync has run, so
                // it is not part of what this call saved. A null or false flag adds nothing.
                if(article.IsHotFixed != null)
                {
                    if (article.IsHotFixed.Value == true)
                    {
                        if(savedArticle.MetadataContentObj == null)
                        {
                            savedArticle.MetadataContentObj = new List<MetaField>();
                        }
                        savedArticle.MetadataContentObj.Add(new MetaField
                        {
                            FieldName = "IsHotFixed",
                            FieldValues = article.IsHotFixed.Value.ToString()
                        });                        
                    }
                }

                result.Add(savedArticle);
            }

            return result;
        }

        /// <summary>
        /// Makes sure an article filed under a child category is also related to that category's
        /// parent. The relation list is then passed to the inherited relation handling.
        /// </summary>
        public virtual async Task HandleSaveArticleRelationsForParent(Guid applicationId,
            ArticleBaseModel  updatedArticleEntity,
            bool replaceCurrentRelations,
            RequestUser actor)
        {
            // The main category relation is the first Article-Category relation whose
            // IsMainCategory is true. A null IsMainCategory counts as false.
            var mainCategoryRelation = updatedArticleEntity.ObjectRelations?.FirstOrDefault(x => x.RelationType == "Article-Category" && (x.IsMainCategory ?? false));

            // Without a main relation the code falls back to MainCategoryId. If that is also null,
            // reading Value throws InvalidOperationException.
            var categoryId = mainCategoryRelation?.ObjectId ?? updatedArticleEntity.MainCategoryId!.Value;

            var category = await _categoryRepository.FindAsync(applicationId, categoryId);

            var categoryParentCodeArr = category?.CompleteCode?.Split('/');
            // The parent code is the second-to-last CompleteCode segment. For example,
            // "news/sport/football" gives "sport". A one-segment code such as "news" gives that
            // segment. A missing category or code gives an empty string.
            var categoryParentCode = categoryParentCodeArr?.Length > 1 ? categoryParentCodeArr[categoryParentCodeArr.Length - 2] : categoryParentCodeArr?.FirstOrDefault() ?? string.Empty;


            // If a relation already points at the parent code, no second one is added. Saving the
            // same article twice therefore does not duplicate the parent relation.
            if (updatedArticleEntity.ObjectRelations?.Any(x => x.ObjectCode == categoryParentCode) == true)
            {
                await base.HandleSaveArticleRelations(applicationId, updatedArticleEntity, replaceCurrentRelations, actor);
            }
            else
            {
                // Only categories with a real parent get the extra relation. A root or missing
                // category saves its relations as they are.
                if (category?.ParentId != null && category.ParentId != Guid.Empty)
                {
                    var rels = updatedArticleEntity.ObjectRelations?.ToList() ?? new List<ArticleObjectRelation>();
                    // CompleteName and CompletePath are read like CompleteCode, taking the
                    // second-to-last segment. For example, "A/B/C" gives "B". This supplies the
                    // parent's display name and its id as text.
                    var catCodePath = category.CompleteName.Split("/");
                    var categoryParentName = catCodePath[catCodePath.Length - 2];

                    var categoryParentCodePath = category.CompletePath.Split("/");
                    var categoryParentIdFromPath = categoryParentCodePath[categoryParentCodePath.Length - 2];

                    // The parent relation is never the main category, and it copies its publish
                    // window and flags from the main relation, or leaves them empty when only
                    // MainCategoryId names the category.
                    var newRelation = new ArticleObjectRelation
                    {
                        ArticleId = updatedArticleEntity.Id,
                        ObjectId = category.ParentId ?? Guid.Empty,
                        ObjectCode = categoryParentCode,
                        RelationType = "Article-Category",
                        IsMainCategory = false,
                        PublishOnDate = mainCategoryRelation?.PublishOnDate,
                        PublishEndDate = mainCategoryRelation?.PublishEndDate,
                        RelatedObj = mainCategoryRelation?.RelatedObj,
                        PublishStartDate = mainCategoryRelation?.PublishStartDate,
                        IsPublish = mainCategoryRelation?.IsPublish,
                        RelatedObj2 = new RelatedObj
                        {
                            ObjectId = categoryParentIdFromPath,
                            ObjectCode = categoryParentCode,
                            ObjectName = categoryParentName,
                            ObjectType = category.Type,
                            ObjectKeyword = categoryParentCode
                        }
                    };
                    // The list is copied and then reassigned, so the original ObjectRelations
                    // sequence is not modified in place.
                    rels.Add(newRelation);
                    updatedArticleEntity.ObjectRelations = rels;
                }
                await base.HandleSaveArticleRelations(applicationId, updatedArticleEntity, replaceCurrentRelations, actor);
            }
        }

        /// <summary>
        /// Locks the article for the actor by writing its three lock metadata fields and
        /// re-indexing it. Returns null on any exception. The lock message or the error is logged
        /// in both cases.
        /// </summary>
        public async override Task<ArticleResponseModel> LockAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            StringBuilder stringBuilderContent = new StringBuilder();
            try
            {
                var listFieldNames = new List<string> {
                    "IsLocking",
                    "LastLockedByUserID",
                    "LastLockedOnDate"
                };
                // The article's existing metadata is loaded so that its lock fields are updated in
                // place rather than duplicated.
                var metadata = (await _metadataService.ListAllAsync(applicationId, id, false)).ToList();
                var listHasMeta = metadata.Select(x => x.MetaFieldName);
                // Except gives the lock fields that have no metadata row yet. For example, if only
                // IsLocking exists, the result is LastLockedByUserID and LastLockedOnDate. Each
                // missing field gets a new entity here.
                var diffs = listFieldNames.Except(listHasMeta);
                if (diffs is not null && diffs.Any())
                {
                    foreach (var item in diffs)
                    {
                        var metaToAdd = BuildMetadataEntity(applicationId, item, id, MetafieldTypeEnum.Boolean);
                        metadata.Add(metaToAdd);
                    }
                }

                // Metadata fields with other names pass through unchanged and are saved again
                // together with the lock fields.
                foreach (var meta in metadata)
                {
                    if (meta.MetaFieldName == "IsLocking")
                    {
                        meta.BooleanValue = true;
                        meta.StringValue = "true";
                    }
                    else if (meta.MetaFieldName == "LastLockedByUserID")
                    {
                        meta.StringValue = actor.UserId.ToString();
                        meta.GuidValue = actor.UserId;

                    }
                    else if (meta.MetaFieldName == "LastLockedOnDate")
                    {
                        meta.DateTimeValue = DateTime.UtcNow;
                        meta.StringValue = DateTime.UtcNow.ToString();

                    }
                }

                // The lock fields are saved before re-indexing, so the index reads the locked
                // state from the stored article.
                await _metadataService.SaveAsync(applicationId, metadata, actor);

                var article = await _articleRepository.FindAsync(applicationId, id);
                if(article != null)
                {
                    // Re-indexing only happens when the article is found. A missing article still
                    // has its metadata saved and returns a success model.
                    await _articleIndexer.Index(applicationId, article);
                }

                

                // The message contains the id so that HandleLockLogging can replace it with the
                // article title.
                stringBuilderContent.Append($"Khóa Tin bài {id} - Bởi {actor.UserName} - Lúc: {DateTime.UtcNow}");

                // The returned date is a separate UtcNow read from the stored one, so the two can
                // differ slightly.
                return new ArticleResponseModel
                {
                    Id =id,
                    IsLocking = true,
                    LastLockedByUserID = actor.UserId,
                    LastLockedOnDate = DateTime.UtcNow
                };

            }
            catch (Exception ex)
            {
                // The error text is appended to whatever message was built so far. Callers get
                // null instead of an exception.
                stringBuilderContent.Append($"\n {ex.Message}");
                return null;
            }
            finally
            {
                 // Logging here is awaited directly inside finally. CheckLockAsync and UnLockAsync
                 // queue it as a job instead.
                 await HandleLockLogging(applicationId,stringBuilderContent,id,actor);
            }
        }

        /// <summary>
        /// Writes a lock message to the activity log under a fixed tracking type. It is called
        /// directly or as a background job by the lock methods.
        /// </summary>
        public async Task HandleLockLogging(Guid applicationId,StringBuilder textMess, Guid id,RequestUser actor)
        {
            var article = await _articleRepository.FindAsync(applicationId, id);
            // Swaps the article id in the message for its title so the activity log is readable.
            // An unknown article keeps its id in the message.
            if (article != null) textMess.Replace(id.ToString(),article.Title);
            var typeTracking = "Quản trị Tin Bài";

            await _loggingService.TrackEventAsync(applicationId, actor, textMess.ToString(), typeTracking);
        }

        /// <summary>
        /// Answers at once with the lock state the caller will end up with, and queues the real
        /// change as a Hangfire job. The returned model can be ahead of the stored metadata until
        /// that job runs.
        /// </summary>
        public override async Task<ArticleResponseModel?> CheckLockAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            StringBuilder textMess = new StringBuilder();
            textMess.Append($"Kiểm tra khóa tin bài {id} - Bởi: {actor.UserName}");

            try
            {
                var article = await FindAsync(applicationId,id);
                // A missing article is turned into an exception so the catch block returns null
                // and logs the error text.
                if (article == null) throw new ArgumentException("ArticleNotFound");


                // Case one: the article is not locked, so the actor takes the lock. The reply
                // already shows the actor as locker.
                if (article!.IsLocking != true)
                {
                   var data = new ArticleResponseModel
                    {
                        Id = id,
                        IsLocking = true,
                        LastLockedByUserID = actor.UserId,
                        LastLockedOnDate = DateTime.UtcNow
                    };
                    BackgroundJob.Enqueue(() => LockAsync(applicationId,id,actor));
                    return data;
                }
                // Case two: the actor already holds the lock, so this call releases it. Calling
                // check again on your own lock therefore toggles it off.
                if (article!.LastLockedByUserID == actor.UserId)
                {
                    var data = new ArticleResponseModel
                    {
                        Id = id,
                        IsLocking = false,
                        LastLockedByUserID = article.LastLockedByUserID,
                        LastLockedOnDate = article.LastLockedOnDate
                    };
                    BackgroundJob.Enqueue(() => UnLockAsync(applicationId, id, actor));
                    return data;
                }

                // Case three: someone else holds the lock. It can be taken over only after the
                // time-to-lock-article parameter, in seconds, has passed.
                var sysParamLockTime = await _sysParamService.FindByKeyAsync(applicationId, "time-to-lock-article");
                double timeSecondLock = 0;
                // A missing or unparsable value leaves timeSecondLock at 0, which turns expiry
                // off. The other user's lock then holds indefinitely.
                double.TryParse(sysParamLockTime?.Value, out timeSecondLock);
                if(sysParamLockTime != null && timeSecondLock > 0)
                {
                    if(article.LastLockedOnDate != null)
                    {
                        // For example, with a value of 600 and a lock taken 900 seconds ago, 900 >
                        // 600, so the lock has expired. A lock with no date never expires.
                        var timeDiff = DateTime.UtcNow - article.LastLockedOnDate;
                        if(timeDiff.Value.TotalSeconds > timeSecondLock)
                        {
                            // Only the returned article is marked unlocked here. The queued
                            // LockAsync then records the actor as the new locker.
                            article.IsLocking = false;
                            BackgroundJob.Enqueue(() => LockAsync(applicationId, id, actor));
                            return article;
                        }
                    }
                }

                // The lock is still held by another user, so the article is returned with their
                // lock details for the caller to show.
                return article;

            }catch (Exception ex)
            {
                textMess.Append(ex.Message);
                return null;
            }
            finally
            {
                // The log entry is queued as a background job in every case, including errors.
                BackgroundJob.Enqueue(() => HandleLockLogging(applicationId, textMess, id, actor));
            }
        }

        /// <summary>
        /// Creates an empty metadata row with a new id for one lock field. The caller's loop fills
        /// in its value afterwards.
        /// </summary>
        private MetadataEntity BuildMetadataEntity(Guid applicationId, string fieldName, Guid nodeId, MetafieldTypeEnum fieldType)
        {
            var metadata = new MetadataEntity()
            {
                Id = Guid.NewGuid(),
                MetaFieldName = fieldName,
                NodeId = nodeId,
                ApplicationId = applicationId,
                FieldType = fieldType
            };

            return metadata;
        }

        /// <summary>
        /// Releases the lock by setting IsLocking to false. LastLockedByUserID and LastLockedOnDate
        /// are kept. Returns null on any exception.
        /// </summary>
        public override async Task<ArticleResponseModel?> UnLockAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            StringBuilder stringBuilderContent = new StringBuilder();
            try
            {
                var metadata = await _metadataService.ListAllAsync(applicationId, id, false);

                foreach (var meta in metadata)
                {
                    // Only an existing IsLocking row is changed. An article with no lock metadata
                    // is saved unchanged and still gets an unlocked reply.
                    if (meta.MetaFieldName == "IsLocking")
                    {
                        meta.StringValue = "false";
                        meta.BooleanValue = false;
                    }
                }

                // The saved state is re-indexed right after this, so search results show the
                // article as unlocked.
                await _metadataService.SaveAsync(applicationId, id, metadata, actor);
                var article = await _articleRepository.FindAsync(applicationId, id);
                if (article != null)
                {
                    await _articleIndexer.Index(applicationId, article);
                }
                stringBuilderContent.Append($"Mở khóa Tin bài {id} - Bởi {actor.UserName} - Lúc: {DateTime.UtcNow}");

                return new ArticleResponseModel
                {
                    Id = id,
                    IsLocking = false,
                    LastLockedByUserID = actor.UserId,
                    LastModifiedByUserId = actor.UserId
                };

            }
            catch (Exception ex)
            {
                stringBuilderContent.Append($"\n {ex.Message}");
                return null;
            }
            finally
            {
                // As in CheckLockAsync, logging is queued as a background job, so the log entry
                // can appear after this method returns.
                BackgroundJob.Enqueue(() => HandleLockLogging(applicationId, stringBuilderContent, id, actor));
            }
        }
    }


}
