/*
 * Contract for asynchronously building the sitemap of one app, identified by its Guid.
 */
using System;
using System.Threading.Tasks;

namespace GALREVAN.News.Business.SitemapGenerators
{
    public interface ISitemapService
    {
        public Task GenerateSitemap(Guid appId);
    }
}
