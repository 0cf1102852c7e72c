/*
 * Declares six website-management rights, one for each site area (pages, modules, layouts, menus,
 * URLs and site config), with consecutive values in the WebsiteMng display group.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.News.Business.Rights.NewspaperRightsEnum.WebsiteMng
{
    public enum WebsiteMng
    {
        /// <summary>
        /// Each description begins with "Can read", so the member name marks only the area and not
        /// the action.
        /// </summary>
        [Display(GroupName = "WebsiteMng", Description = "Can read ads pageManagement")]
        PageManagement = 831489,

        [Display(GroupName = "WebsiteMng", Description = "Can read ads module")]
        Module = 831490,

        [Display(GroupName = "WebsiteMng", Description = "Can read ads layout")]
        Layout = 831491,

        [Display(GroupName = "WebsiteMng", Description = "Can read ads menu")]
        Menu = 831492,

        [Display(GroupName = "WebsiteMng", Description = "Can read ads urlManagement")]
        UrlManagement = 831493,

        [Display(GroupName = "WebsiteMng", Description = "Can read ads configWebsite")]
        ConfigWebsite = 831494
    }
}
