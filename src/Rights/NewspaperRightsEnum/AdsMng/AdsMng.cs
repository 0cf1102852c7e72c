/*
 * Lists read rights for ads contracts, liquidations and the advertising list. Each value carries a
 * Display group and a description, and the values continue right after the ads state rights.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.News.Business.Rights.NewspaperRightsEnum.AdsMng
{
    public enum AdsMng
    {
        [Display(GroupName = "AdsMng", Description = "Can read ads contract")]
        Contract = 11399174,

        [Display(GroupName = "AdsMng", Description = "Can read ads liquidat")]
        Liquidat = 11399175,

        [Display(GroupName = "AdsMng", Description = "Can read ads advertisingList")]
        AdvertisingList = 11399176,
    }
}
