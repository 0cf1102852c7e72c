/*
 * Lists more article-management rights, each with an explicit value, in the same NewsMngArticle
 * display group as the article-state rights.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.News.Business.Rights.NewspaperRightsEnum.NewsArticleMng;

public enum NewsArticleMng
{
    [Display(GroupName = "NewsMngArticle", Description = "Can set article config")]
    Config = 704521,
    /// <summary>
    /// Report and Statistic sit far outside the 704xxx range that the other members use.
    /// </summary>
    [Display(GroupName = "NewsMngArticle", Description = "Can read article report")]
    Report = 11272208,
    [Display(GroupName = "NewsMngArticle", Description = "Can read article statistic")]
    Statistic = 11272209,
    [Display(GroupName = "NewsMngArticle", Description = "Can delete article")]
    Delete = 704531,
    [Display(GroupName = "NewsMngArticle", Description = "Can hot fix article when published")]
    HotFix = 704532
}
