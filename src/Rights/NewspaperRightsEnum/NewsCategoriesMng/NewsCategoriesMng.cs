/*
 * Declares four category rights (read, create, update and delete) with consecutive explicit values
 * in the NewsCategoriesMng display group.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.News.Business.Rights.NewspaperRightsEnum.NewsCategoriesMng
{
    public enum NewsCategoriesMng
    {
        [Display(GroupName = "NewsCategoriesMng", Description = "Can read categories ")]
        Read = 827393,
        [Display(GroupName = "NewsCategoriesMng", Description = "Can create categories ")]
        Create = 827394,

        [Display(GroupName = "NewsCategoriesMng", Description = "Can update categories ")]
        Update = 827395,

        /// <summary>
        /// A member added after Delete without a value would implicitly take 827397.
        /// </summary>
        [Display(GroupName = "NewsCategoriesMng", Description = "Can delete categories ")]
        Delete = 827396
    }
}
