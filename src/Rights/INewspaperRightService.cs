/*
 * Defines the asynchronous generation of rights for an application.
 */
namespace GALREVAN.News.Business.Rights
{
    public interface INewspaperRightService
    {
        Task GenerateRight(Guid applicationId);
    }
}
