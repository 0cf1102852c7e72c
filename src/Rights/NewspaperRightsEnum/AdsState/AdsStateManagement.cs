/*
 * Lists rights to set an ad's state: draft, awaiting chief editor approval, published, published
 * denied or removed. They share the AdsMng display group with the ads read rights, and each has a
 * description, with consecutive values from 11399169 to 11399173.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.News.Business.Rights.NewspaperRightsEnum.AdsState
{
    public enum AdsStateManagement
    {
        [Display(GroupName = "AdsMng", Description = "Can set ads state to draft")]
        Draft = 11399169,

        [Display(GroupName = "AdsMng", Description = "Can set ads state to awaiting chief editor approval")]
        AwaitingChiefEditorApproval = 11399170,

        [Display(GroupName = "AdsMng", Description = "Can set ads state to published")]
        Published = 11399171,

        [Display(GroupName = "AdsMng", Description = "Can set ads state to published denied")]
        PublishedDenied = 11399172,

        [Display(GroupName = "AdsMng", Description = "Can set ads state to removed")]
        Removed = 11399173,
    }
}
