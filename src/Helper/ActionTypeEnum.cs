/*
 * Lists the two channels, notification or email, passed as actionType to HandleCommunication.
 */
namespace GALREVAN.News.Business.Helper
{
    public enum ActionTypeEnum
    {
        Notification,
        Email
    }
}
