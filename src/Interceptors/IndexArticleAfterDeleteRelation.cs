using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Interceptors;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NewsMng.Business.Models.ArticleObjectRelations;
using GALREVAN.SearchService.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.News.Business.Interceptors
{
    /// <summary>
    /// Runs after article-category links are deleted and queues a search index refresh for the
    /// articles of the removed links.
    /// </summary>
    public class IndexArticleAfterDeleteRelation
        : IArticleCategoryRelationAfterDeleteInterceptor
    {
        private readonly IArticleRepository _articleRepository;
        private readonly ISearchObjectService<ArticleBaseModel> _searchObjectArticleService;
        /// <summary>
        /// Defaults to 99 and keeps that value unless set through the property.
        /// </summary>
        public int Order { get; set; } = 99;
        
        public IndexArticleAfterDeleteRelation(IArticleRepository articleRepository,
            ISearchObjectService<ArticleBaseModel> searchObjectArticleService,
            int order = 99)
        {
            _searchObjectArticleService = searchObjectArticleService;
            _articleRepository = articleRepository;
        }
        
        public async Task Intercept(Guid applicationId, IEnumerable<ArticleObjectRelationResponseModel> articleRelationModel,
            RequestUser actor)
        {
            // Select is deferred, so Any and the repository query each enumerate the incoming
            // links again.
            IEnumerable<Guid> listArticleId = articleRelationModel.Select(x => x.ArticleId);
            if (listArticleId != null && listArticleId.Any())
            {
                // Loads the articles named by the removed links and queues them for indexing, so
                // the index drops the removed categories.
                var listArticle = await _articleRepository.ListAllAsync(applicationId, new ArticleQueryModel() { ListId = listArticleId });
                BackgroundJob.Enqueue(() => _searchObjectArticleService.IndexAsync(applicationId, listArticle));
            }
        }
    }
}
