/*
 * Lists the royalty fund rights. First come read, create, update and delete on the fund itself,
 * then rights over its detail records: updating again, opening, finishing and by-author
 * statistics. Every member has an explicit value in the RoyaltyFund display group.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.News.Business.Rights.NewspaperRightsEnum.RoyaltyFund
{
    public enum RoyaltyFundManagement
    {
        [Display(GroupName = "RoyaltyFund", Description = "Can read royalty fund")]
        Read = 1036289,
        [Display(GroupName = "RoyaltyFund", Description = "Can create royalty fund")]
        Create = 1036290,

        [Display(GroupName = "RoyaltyFund", Description = "Can update royalty fund")]
        Update = 1036291,

        [Display(GroupName = "RoyaltyFund", Description = "Can delete royalty fun")]
        Delete = 1036292,

        /// <summary>
        /// According to their descriptions, Again, Open and Close act on the fund detail rather
        /// than on the fund itself.
        /// </summary>
        [Display(GroupName = "RoyaltyFund", Description = "Can update again royalty fun detail")]
        Again = 1036293,

        [Display(GroupName = "RoyaltyFund", Description = "Can open update royalty fun detail")]
        Open = 1036294,

        [Display(GroupName = "RoyaltyFund", Description = "Can finish update royalty fun detail")]
        Close = 1036295,

        [Display(GroupName = "RoyaltyFund", Description = "Can read royalty fund detail statistic by author")]
        ReadStatisticByAuthor = 1036296,

        [Display(GroupName = "RoyaltyFund", Description = "Can save royalty fund detail statistic by author")]
        SaveStatisticByAuthor = 1036297,

        /// <summary>
        /// ConfirmStatisticByAuthor jumps from 1036297 to 1036304, so the values here are not
        /// contiguous.
        /// </summary>
        [Display(GroupName = "RoyaltyFund", Description = "Can confirm royalty fund detail statistic by author")]
        ConfirmStatisticByAuthor = 1036304,
    }
}
