/*
 * Seeds an application's permission list from a fixed set of right enums. GenerateRight walks
 * thirteen enum types in order. For each one, it builds IdmRight records through
 * InitDefaultRightsFromEnum and saves them at once under the administrator user id. Only enum
 * members marked with DisplayAttribute become rights, and their name, group and description come
 * from that attribute.
 */
using GALREVAN.Framework.Constants;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Constants;
using GALREVAN.Identity.Constants.RightEnums;
using GALREVAN.Identity.Constants.RightEnums.Base;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.News.Business.Rights.NewspaperRightsEnum.AdsMng;
using GALREVAN.News.Business.Rights.NewspaperRightsEnum.AdsState;
using GALREVAN.News.Business.Rights.NewspaperRightsEnum.ArticleState;
using GALREVAN.News.Business.Rights.NewspaperRightsEnum.NewsArticleMng;
using GALREVAN.News.Business.Rights.NewspaperRightsEnum.NewsCategoriesMng;
using GALREVAN.News.Business.Rights.NewspaperRightsEnum.NumberPublicationMngState;
using GALREVAN.News.Business.Rights.NewspaperRightsEnum.RoyaltyFund;
using GALREVAN.News.Business.Rights.NewspaperRightsEnum.WebsiteMng;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Serilog;
using static GALREVAN.Framework.Constants.Constants;

namespace GALREVAN.News.Business.Rights;

public class NewspaperRightService: INewspaperRightService
{
    private readonly IRightRepository _rightRepository;
    public NewspaperRightService (IRightRepository rightRepository)
    {
        _rightRepository = rightRepository;
    }
    /// <summary>
    /// Each enum's rights go in a separate SaveAsync call. This method does not check for existing
    /// rights, and every call builds records with fresh Guid Ids.
    /// </summary>
    public virtual async Task GenerateRight(Guid applicationId)
    {
            var listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(ApplicationManagementRights));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(BaseCategoryRights));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(FileMngRights));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(MetadataRights));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(FileRights));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(RoyaltyFundManagement));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(ArticleStateManagement));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(AdsStateManagement));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(NumberPublicationMngStateManagement));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(NewsArticleMng));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(AdsMng));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(NewsCategoriesMng));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);

            listDefaultRights = InitDefaultRightsFromEnum(applicationId, typeof(WebsiteMng));
            await _rightRepository.SaveAsync(applicationId, listDefaultRights, UserConstants.AdministratorId);
    }

    protected virtual List<IdmRight> InitDefaultRightsFromEnum(Guid applicationId, Type enumType)
    {
        var rightList = new List<IdmRight>();
        try
        {
            // GetValues and GetNames both return members sorted by value, so pos keeps the two
            // arrays aligned. pos advances for every member, marked or not.
            var listEnums = Enum.GetValues(enumType);
            var listDescriptions = Enum.GetNames(enumType);
            var pos = 0;
            foreach (string enumDesc in listDescriptions)
            {
                // GetMember by name yields the enum field so its attributes can be read; member[0]
                // is that field.
                var member = enumType.GetMember(enumDesc);
                // The numeric value as upper-case hex becomes the right code, e.g. 26 gives "1A"
                // and 255 gives "FF". The (int) unboxing throws for enums whose underlying type is
                // not int, which lands in the catch.
                var code = ((int)listEnums.GetValue(pos)).ToString("X").ToUpper();
                var attribute = member[0].GetCustomAttribute<DisplayAttribute>();
                pos++;
                // Members without DisplayAttribute are skipped and get no right.
                if (attribute != null)
                {
                    // Name is GroupName + "_" + the attribute's Name, or the enum member name when
                    // Name is empty. For example, group "News" and member Create with no Name
                    // gives "News_Create". IsSystem is false for every seeded right.
                    var newRight = new IdmRight
                    {
                        Id = Guid.NewGuid(),
                        ApplicationId = applicationId,
                        Code = code,
                        GroupCode = attribute.GroupName,
                        Name = attribute.GroupName + "_" + (!string.IsNullOrEmpty(attribute.Name) ? attribute.Name : enumDesc),
                        Description = attribute.Description,
                        IsSystem = false
                    };
                    rightList.Add(newRight);
                }
            }

            return rightList;
        }
        catch (Exception e)
        {
            // Any reflection or cast failure is logged and null is returned instead of a partial
            // list, so GenerateRight passes null on to SaveAsync.
            Log.Error(e, string.Empty);
            return null;
        }
    }
}
