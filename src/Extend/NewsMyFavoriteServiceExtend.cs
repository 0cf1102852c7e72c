/*
 * Provides application-scoped queries and saves for favorite entries on top of the inherited
 * favorite service. GetAllAsync starts from the application's favorites, adds each optional filter
 * from the query model, orders the rows, and hands the query to GetPagedAsync. SaveAsync gives the
 * model an id if it has none and looks it up with FindAsync. It then either inserts the model,
 * first trimming older non-favorite entries, or copies the editable fields onto the found entity,
 * and commits everything in one save. The injected context is kept here and also passed to the
 * base constructor.
 */
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.PersonalizationService.Business.MyFavorite;
using GALREVAN.PersonalizationService.DB;
using GALREVAN.PersonalizationService.Entities;
using GALREVAN.PersonalizationService.Models.MyFavorite;

namespace GALREVAN.News.Business.Extend
{
    public class NewsMyFavoriteServiceExtend : MyFavoriteService, IMyFavoriteService
    {
        private const string CachePrefix = "MyFavorite-";

        private readonly PersonalizationServiceDbContext _dbContext;
        private readonly ILogger<MyFavoriteService> _logger;

        public NewsMyFavoriteServiceExtend(PersonalizationServiceDbContext dbContext, ILogger<MyFavoriteService> logger) : base(dbContext, logger)
        {
            _dbContext = dbContext;
            _logger = logger;
        }

        public virtual async Task<Pagination<MyFavoriteEntity>> GetAllAsync(Guid applicationId, MyFavoriteQueryModel q)
        {
            // These defaults are written back into the caller's query model, so a null PageSize
            // becomes 20 and a null CurrentPage becomes 1.
            q.PageSize ??= 20;
            q.CurrentPage ??= 1;

            var query = _dbContext.MyFavorites
                                        .Where(q => q.ApplicationId == applicationId);

            if (q.ListTextSearch != null && q.ListTextSearch.Any())
            {
                // Starting from a false predicate lets each term add an Or branch, so terms "a"
                // and "b" match rows whose Name or RelatedObjsJson contains "a" or contains "b".
                var predicate = PredicateBuilder.False<MyFavoriteEntity>();
                foreach (var ts in q.ListTextSearch)
                {
                    predicate = predicate.Or(x => x.Name.Contains(ts.ToLower()) || x.RelatedObjsJson.Contains(ts.ToLower()));
                }
                query = query.Where(predicate);
            }

            // This filter is ANDed with the list search above, so a row must satisfy both when
            // both are given.
            if (!string.IsNullOrEmpty(q.FullTextSearch))
            {
                query = query.Where(x => x.Name.Contains(q.FullTextSearch.ToLower()) || x.RelatedObjsJson.Contains(q.FullTextSearch.ToLower()));
            }

            if (!string.IsNullOrEmpty(q.OwnerId))
            {
                // OwnerId must hold a Guid string, because Guid.Parse rejects anything else.
                query = query.Where(x => x.OwnerId == Guid.Parse(q.OwnerId));
            }

            if (!string.IsNullOrEmpty(q.LinkUrl))
            {
                query = query.Where(x => x.LinkUrl == q.LinkUrl);
            }

            // A null IsFavorite means no filter, so both favorites and non-favorites are returned.
            if (q.IsFavorite != null)
            {
                query = query.Where(x => x.IsFavorite == q.IsFavorite);
            }

            var sortProperty = string.Empty;
            // An empty sort or "-LastModifiedOnDate" is ordered here, newest first, and an empty
            // sort key is passed on; any other value goes to GetPagedAsync as the sort key.
            if (string.IsNullOrWhiteSpace(q.Sort) || q.Sort.Equals("-LastModifiedOnDate"))
            {
                query = query.OrderByDescending(x => x.LastModifiedOnDate);
            }
            else
            {
                sortProperty = q.Sort;
            }
            return await query.GetPagedAsync(q.CurrentPage.Value, q.PageSize.Value, sortProperty);
        }

        public virtual async Task<MyFavoriteEntity> SaveAsync(Guid applicationId, MyFavoriteEntity model, Guid actorId)
        {
            if (model.Id == Guid.Empty)
            {
                model.Id = Guid.NewGuid();
            }

            var entity = await this.FindAsync(applicationId, model.Id);

            if (entity == null)
            {
                // Non-favorite inserts are capped. All non-favorites of the application are loaded
                // newest first, and with 10 or more the last, oldest one is removed, so 10
                // existing plus this one stays at 10. The count covers the whole application, not
                // one owner.
                if (!model.IsFavorite)
                {
                    var myFavorites = _dbContext.MyFavorites.Where(x => x.IsFavorite == false && x.ApplicationId == applicationId).OrderByDescending(x => x.CreatedOnDate).ToList();
                    if (myFavorites != null && myFavorites.Count >= 10)
                    {
                        _dbContext.MyFavorites.Remove(myFavorites.LastOrDefault());
                    }
                }
                model.ApplicationId = applicationId;
                model.CreatedOnDate = DateTime.Now;
                model.LastModifiedOnDate = DateTime.Now;
                model.CreatedByUserId = actorId;
                model.LastModifiedByUserId = actorId;
                await _dbContext.MyFavorites.AddAsync(model);
            }
            else
            {
                // Only these fields are copied, so ApplicationId and the creation fields of the
                // stored entity keep their values.
                entity.OwnerId = model.OwnerId;
                entity.Name = model.Name;
                entity.LinkUrl = model.LinkUrl;
                entity.IsFavorite = model.IsFavorite;
                entity.TagIcon = model.TagIcon;
                entity.TagColor = model.TagColor;
                entity.LabelsObjs = model.LabelsObjs;
                entity.RelatedObjs = model.RelatedObjs;

                entity.LastModifiedOnDate = DateTime.Now;
                entity.LastModifiedByUserId = actorId;
                _dbContext.MyFavorites.Update(entity);
            }
            // One save commits the removal, insert or update together.
            await _dbContext.SaveChangesAsync();

            // On the update path this returns the caller's model, not the updated entity.
            return model;
        }
    }
}
