/*
 * Writes sitemap XML under the folder "wwwroot-" plus the configured default language. It produces
 * one file per month that has published articles, one file of category URLs, and a root
 * sitemap.xml that indexes them. GenerateSitemap sets the application id used by every query and
 * runs the article step first. That step records in _monthsAndYearsInFact which month files it
 * wrote, and the index reads that list. Paths are relative, so they resolve against the process's
 * current directory.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.UrlMng.Business;
using GALREVAN.UrlMng.Business.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GALREVAN.News.Business.SitemapGenerators;

public class SitemapService : ISitemapService
{
    private readonly IConfiguration _configuration;
    private readonly IUrlMngRepository _urlMngRepository;
    private readonly IUrlMngService _urlMngService;
    private readonly IArticleService _articleService;
    /// <summary>
    /// Appended in newest-first order, since the months are walked newest first.
    /// </summary>
    private List<(int month, int year)> _monthsAndYearsInFact;
    private string _domain;
    private Guid _appId;
    private string _siteLang;
    private readonly DateTime _firstArticlePublishOnDate = new DateTime(2007, 07, 14);
    private readonly string _wwwrootShare = "wwwroot";

    public SitemapService(IConfiguration configuration, IUrlMngRepository urlMngRepository, IArticleService articleService)
    {
        _configuration = configuration;
        _urlMngRepository = urlMngRepository;
        _articleService = articleService;
        _monthsAndYearsInFact = new List<(int month, int year)>();
        // A missing key makes the indexer return null, so ToString throws here and the service
        // cannot be built.
        _domain = _configuration["Appsettings:Domain"].ToString();
        _siteLang = _configuration["Appsettings:LanguageDefault"].ToString();
        _wwwrootShare = String.Join("-", _wwwrootShare, _siteLang);
    }

    public async Task GenerateSitemap(Guid appId)
    {
        _appId = appId;
        // Generate share content
        await GenerateSitemapArticles();
        // Categories run before the home page because creating the "sitemaps" subfolder also
        // creates the language folder that sitemap.xml is saved into.
        await GenerateSitemapCategories();

        // Generate home content
        await GenerateSitemapHomePage();
    }

    private async Task GenerateSitemapHomePage()
    {
        XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
        // The root sitemap is a sitemap index of the child sitemap files.
        XElement sitemapIndex = new XElement(ns + "sitemapindex");
        List<string> listNeededSiteMapUri = new List<string>();
        listNeededSiteMapUri.Add("/sitemaps/categories.xml");
        // With no month file written in this run, the index still links categories.xml.
        if (_monthsAndYearsInFact.Count > 0)
        {
            foreach (var item in _monthsAndYearsInFact)
            {
                // Months are not zero-padded, as in "news-<year>-3.xml"; this must match the file
                // name built in GenerateSitemapArticles.
                listNeededSiteMapUri.Add($"/sitemaps/news-{item.year}-{item.month}.xml");
            }
        }

        foreach (var item in listNeededSiteMapUri)
        {
            XElement sitemap = new XElement(ns + "sitemap",
                new XElement(ns + "loc", (_domain + item)),
                new XElement(ns + "lastmod", DateTime.UtcNow.ToString("yyyy-MM-dd"))
            );
            sitemapIndex.Add(sitemap);
        }

        XDocument sitemapDocument = new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            sitemapIndex
        );
        var filePath = Path.Combine(_wwwrootShare, "sitemap.xml");
        // File.Delete does nothing when the file is absent, but throws if the folder itself is
        // missing.
        File.Delete(filePath);
        sitemapDocument.Save(filePath);
    }

    private async Task GenerateSitemapCategories()
    {
        XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
        XElement urlset = new XElement(ns + "urlset");

        // Only one page is requested, so at most the 1000 newest category URLs are listed.
        UrlQueryModel query = new UrlQueryModel()
        {
            PageSize = 1000,
            Sort = "-CreatedOnDate",
            ResponseType = "OkResult",
            Type = "news-category",
        };

        foreach (var item in (await _urlMngRepository.GetAllAsync(_appId, query)).Content.Select(x => x.Uri).ToList())
        {
            XElement url = new XElement(ns + "url",
                    new XElement(ns + "loc", (_domain + item)),
                    new XElement(ns + "lastmod", DateTime.UtcNow.ToString("yyyy-MM-dd"))
                );
            urlset.Add(url);
        }

        XDocument sitemapDocument = new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            urlset
        );

        var filePath = Path.Combine(_wwwrootShare, "sitemaps/categories.xml");
        var directoryName = Path.GetDirectoryName(filePath);
        if (!Directory.Exists(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }
        File.Delete(filePath);
        sitemapDocument.Save(filePath);
    }

    private async Task GenerateSitemapArticles()
    {
        // Array result months and years
        var result = GetMonthsAndYears(_firstArticlePublishOnDate, DateTime.Now).OrderByDescending(o => o.year).ThenByDescending(t => t.month).ToList();
        foreach (var monthAndYear in result)
        {
            XNamespace ns = "http://www.sitemaps.org/schemas/sitemap/0.9";
            XElement urlset = new XElement(ns + "urlset");
            List<ArticleResponseModel> articles = new List<ArticleResponseModel>();
            // Query Model
            ArticleQueryModel articleQueryModel = new ArticleQueryModel()
            {
                PageSize = 10000,
                Sort = "-LastModifiedOnDate",
                WorkflowStates = new string[] { "Đã xuất bản" },
                Type = "news-article",
                IsOwner = false,
                UseSearchEngine = true,
                PublishDateFrom = new DateTime(monthAndYear.year, monthAndYear.month, 1, 0, 0, 0),
                PublishDateTo = new DateTime(monthAndYear.year, monthAndYear.month, DateTime.DaysInMonth(monthAndYear.year, monthAndYear.month), 23, 59, 59),
            };
            string filePath = string.Empty;
            // A failure here is written to the console and the loop moves on, so that month is
            // left out of the index while the remaining months still run.
            try
            {
                filePath = Path.Combine(_wwwrootShare, $"sitemaps/news-{monthAndYear.year}-{monthAndYear.month}.xml");
                // Query Articles
                articles = (await _articleService.GetAllAsync(_appId, articleQueryModel)).Content.ToList();
                // A month with no articles writes no file and is not indexed; a file left from an
                // earlier run stays on disk.
                if (articles.Count != 0)
                {
                    foreach (var article in articles)
                    {
                        XElement url = new XElement(ns + "url",
                        new XElement(ns + "loc", (_domain + article.Uri)),
                        // An article without a modified date is listed without lastmod.
                        article.LastModifiedOnDate.HasValue ? new XElement(ns + "lastmod", article.LastModifiedOnDate.Value.ToString("yyyy-MM-dd")) : null
                        );
                        urlset.Add(url);
                    }

                    XDocument sitemapDocument = new XDocument(
                        new XDeclaration("1.0", "utf-8", "yes"),
                        urlset
                    );

                    var directoryName = Path.GetDirectoryName(filePath);
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    File.Delete(filePath);
                    sitemapDocument.Save(filePath);
                    // add months and years to file
                    _monthsAndYearsInFact.Add(monthAndYear);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }

    private static List<(int month, int year)> GetMonthsAndYears(DateTime startDate, DateTime endDate)
    {
        var result = new List<(int, int)>();

        // Starting on day 1 keeps the start month even though its start day is later, and the <=
        // test includes the current month. For example, a start in month 5 and an end in month 7
        // yield months 5, 6 and 7.
        for (var date = new DateTime(startDate.Year, startDate.Month, 1); date <= endDate; date = date.AddMonths(1))
        {
            result.Add((month: date.Month, year: date.Year));
        }

        return result;
    }
}
