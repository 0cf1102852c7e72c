/*
 * Lists the article states that a right can allow setting. Each member carries a Display attribute
 * whose GroupName and Description can be read by reflection. The GroupName matches the one on the
 * NewsArticleMng rights. Every value is explicit, so reordering the members leaves their integers
 * unchanged.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.News.Business.Rights.NewspaperRightsEnum.ArticleState
{
    public enum ArticleStateManagement
    {
        [Display(GroupName = "NewsMngArticle", Description = "Can set article state to draft")]
        Draft = 704513,
        [Display(GroupName = "NewsMngArticle", Description = "Can set article state to pending review")]
        PendingReview = 704530,
        [Display(GroupName = "NewsMngArticle", Description = "Can set article state to awaiting editorial assignment")]
        AwaitingEditorialAssignment = 704514,
        [Display(GroupName = "NewsMngArticle", Description = "Can set article state to editorial")]
        Editorial = 704515,
        [Display(GroupName = "NewsMngArticle", Description = "Can set article state to awaiting editorial secretary approval")]
        AwaitingEditorialSecretaryApproval = 704516,
        [Display(GroupName = "NewsMngArticle", Description = "Can set article state to awaiting chief editor approval")]
        AwaitingChiefEditorApproval = 704517,
        [Display(GroupName = "NewsMngArticle", Description = "Can set article state to published")]
        Published = 704518,
        [Display(GroupName = "NewsMngArticle", Description = "Can set article state to denied")]
        Denied = 704519,
        [Display(GroupName = "NewsMngArticle", Description = "Can set article state to removed")]
        Removed = 704520
    }
}
