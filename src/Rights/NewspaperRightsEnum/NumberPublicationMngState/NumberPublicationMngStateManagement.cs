/*
 * Lists the publication-number states that a right can allow moving to. They have consecutive
 * explicit values and Display metadata in the NumberPublicationMngState group.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.News.Business.Rights.NewspaperRightsEnum.NumberPublicationMngState
{
    public enum NumberPublicationMngStateManagement
    {
        /// <summary>
        /// There are only four target states here, fewer than the nine article states, and none of
        /// them is a review or editorial step.
        /// </summary>
        [Display(GroupName = "NumberPublicationMngState", Description = "Can update number publication state to draft")]
        Draft = 1028097,
        [Display(GroupName = "NumberPublicationMngState", Description = "Can update number publication state to awaiting chief editor approval")]
        AwaitingChiefEditorApproval = 1028098,
        [Display(GroupName = "NumberPublicationMngState", Description = "Can update number publication state to published")]
        Published = 1028099,
        [Display(GroupName = "NumberPublicationMngState", Description = "Can update number publication state to denied")]
        Denied = 1028100
    }
}
