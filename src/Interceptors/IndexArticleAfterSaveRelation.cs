/*
 * After article-category links are saved, loads the articles named by the updated links and queues
 * a Hangfire job to re-index them in search. The old links passed in are not read, so only
 * articles in the updated set are queued. Order defaults to 99 and can be changed through the
 * constructor.
 */
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Interceptors;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Business.Models.ArticleObjectRelations;
using GALREVAN.NewsMng.Entities;
using GALREVAN.SearchService.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.News.Business.Interceptors
{
    public class IndexArticleAfterSaveRelation
        : IArticleCategoryRelationAfterSavedInterceptor
    {
        private readonly IArticleRepository _articleRepository;
        private readonly ISearchObjectService<ArticleBaseModel> _searchObjectArticleService;
        public int Order { get; set; } = 99;

        public IndexArticleAfterSaveRelation(IArticleRepository articleRepository,
            ISearchObjectService<ArticleBaseModel> searchObjectArticleService,
            int order = 99)
        {
            _articleRepository = articleRepository;
            _searchObjectArticleService = searchObjectArticleService;
            // The constructor argument replaces the default of 99.
            Order = order;
        }
        
        public async Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> oldArticleObjectRelation,
            IEnumerable<ArticleObjectRelationResponseModel> updatedArticleObjectRelation, RequestUser actor)
        {
            IEnumerable<Guid> listArticleId = updatedArticleObjectRelation.Select(x => x.ArticleId);
            if (listArticleId != null && listArticleId.Any())
            {
                // The ListId filter limits the load to the article ids taken from the updated
                // links.
                var listArticle = await _articleRepository
                    .ListAllAsync(applicationId, new ArticleQueryModel() { ListId = listArticleId });
                // Hangfire stores the call with applicationId and the loaded list as job
                // arguments, so IndexAsync runs later on a worker rather than in this request.
                BackgroundJob.Enqueue(() => _searchObjectArticleService.IndexAsync(applicationId, listArticle));
            }
        }
    }
}
