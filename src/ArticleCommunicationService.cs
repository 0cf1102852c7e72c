/*
 * Sends workflow notifications or emails about an article to the users who must act on it next.
 * HandleCommunication loads every role of the application and sorts the member ids of specific
 * role codes into recipient lists. It then uses the article's WorkflowState to choose one list, a
 * title, an icon and a message. HandleAction passes that choice either to HandleSendNotification,
 * which builds a NotificationsRequestModel and saves it through the notification sender, or to
 * HandleSendEmail, which fills an HTML template from the web root and mails each recipient.
 * Exceptions from the send calls are written to the console and not rethrown.
 */
using GALREVAN.NotificationService.Sender;
using GALREVAN.EmailService.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.News.Business.Helper;
using GALREVAN.NotificationService.Models;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.News.Business
{
    public class ArticleCommunicationService : IArticleCommunicationService
    {
        private readonly INotificationSender _notificationSender;
        private readonly IUserMapRoleService _userMapRoleService;
        private readonly IUserService _userService;
        private readonly IRoleService _roleService;
        private readonly IEmailService _emailService;
        private readonly IWebHostEnvironment _webHostEnvironment;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Base admin URL, read once from the "AdminFESettings:AdminUrl" setting and used only for
        /// the article link in email bodies. If the key is absent this is null, and string
        /// interpolation then turns it into an empty string, so the link starts with "/#/...".
        /// </summary>
        private readonly string Host;

        public ArticleCommunicationService(INotificationSender notificationSender,
                                           IUserMapRoleService userMapRoleService,
                                           IUserService userService,
                                           IRoleService roleService,
                                           IEmailService emailService,
                                           IWebHostEnvironment webHostEnvironment,
                                           IConfiguration configuration)
        {
            _notificationSender = notificationSender;
            _userMapRoleService = userMapRoleService;
            _userService = userService;
            _roleService = roleService;
            _emailService = emailService;
            _webHostEnvironment = webHostEnvironment;
            _configuration = configuration;
            Host = _configuration["AdminFESettings:AdminUrl"];

        }

        public virtual async Task HandleCommunication(Guid applicationId, ArticleBaseModel model, RequestUser actor, ActionTypeEnum actionType)
        {

            // The module value becomes the notification's Module. It stays "article" for every
            // type except "newspaper-article".
            var module = "article";
            if (model.Type == "newspaper-article")
            {
                module = "NewspaperArticle";
            }
            var rights = new List<ACLItem>();
            string icon = string.Empty;
            string notificationTitle = "Hệ thống quản lý bài viết hoàn chỉnh";
            var msg = new StringBuilder(string.Empty);
            // Roles are loaded once, but each role then costs a separate GetUserIdsByRoleAsync
            // call.
            IEnumerable<RoleModel> roles = await _roleService.ListAllAsync(applicationId);
            var tppvIds = new List<Guid>();
            var tppvTheoPhongBanIds = new List<Guid>();
            var tktsIds = new List<Guid>();
            var btvIds = new List<Guid>();
            var tbtIds = new List<Guid>();
            var ptbtIds = new List<Guid>();
            if (roles != null && roles.Any())
            {
                foreach (var role in roles)
                {
                    var userIds = await _userMapRoleService.GetUserIdsByRoleAsync(applicationId, role.Id);
                    // Both codes feed one list, and Distinct makes a user who holds both roles
                    // appear once. The single-code branches below assign instead of merging, so if
                    // two roles share a code, the later role's members replace the earlier ones.
                    if (role.Code == "PTP_PHONG_VIEN" || role.Code == "TP_PHONG_VIEN")
                    {
                        tppvIds = tppvIds.Concat(userIds.ToList()).Distinct().ToList();
                    }
                    else if (role.Code == "BIEN_TAP_VIEN")
                    {
                        btvIds = userIds.ToList();
                    }
                    else if (role.Code == "PTP_TKTS_BDT" || role.Code == "TP_TKTS_BDT")
                    {
                        tktsIds = tktsIds.Concat(userIds.ToList()).Distinct().ToList();
                    }
                    else if (role.Code == "PHO_TONG_BIEN_TAP")
                    {
                        ptbtIds = userIds.ToList();
                    }
                    else if (role.Code == "TONG_BIEN_TAP")
                    {
                        tbtIds = userIds.ToList();
                    }
                }
            }
            if (tppvIds is null || btvIds is null || tktsIds is null || tbtIds is null)
                return;

            // Keeps only ACL items of type ManageStatus on a Principal and writes that filtered
            // list back onto the model's ACLObject. The ToString call below therefore sees only
            // those entries.
            rights = model.ACLObject.ACLItems.Where(rv => rv.AccessType == AccessType.ManageStatus
                                                        && rv.ObjectType == ObjectType.Principal).ToList();
            model.ACLObject.ACLItems = rights;
            var aclString = model.ACLObject.ToString();
            // Picks the first editor whose id appears as text anywhere in the ACL string. If none
            // appears, FirstOrDefault yields Guid.Empty, and that value is what the
            // editor-targeted branches send to.
            var btvId = btvIds.FirstOrDefault(x => aclString.Contains(x.ToString()));
            // When WorkflowState is null or empty, nothing is sent.
            if (!string.IsNullOrEmpty(model.WorkflowState))
            {
                // This role supplies the name prefix of the message and is matched on the actor's
                // first role code. If nothing matches, role?.Name is null and the message starts
                // with ": " followed by the actor's name.
                var role = roles.SingleOrDefault(x => x.Code == actor.ListRoles.FirstOrDefault());
                var articleTitle = NewHelper.StripHtml(model.Title);


                if (model.WorkflowState == "Chờ TPP PV duyệt")
                {
                    List<RoleModel> listRoles = new List<RoleModel>();
                    foreach (var actorRole in actor.ListRoles)
                    {
                        foreach (var roleModel in roles)
                            if (roleModel.Code == actorRole)
                            {
                                listRoles.Add(roleModel);
                            }
                    }
                    // Prefers the actor's role that has a ParentId and falls back to the
                    // first-code match. When a parent exists, the recipients become all users of
                    // that parent role instead of the general "TP_PHONG_VIEN"/"PTP_PHONG_VIEN"
                    // list.
                    role = listRoles.SingleOrDefault(x => x.ParentId.HasValue) ?? role;
                    if (role != null && role.ParentId.HasValue)
                    {
                        var userByRole = await _roleService.ListUsersInRoleAsync(applicationId, role.ParentId ?? Guid.Empty);
                        tppvTheoPhongBanIds = userByRole.Select(x => x.Id).ToList();
                    }
                    icon = "😍";
                    notificationTitle = "Có tin bài mới bạn ơi !!!";
                    msg.Clear();
                    msg.Append($"{role?.Name}: {actor.FullName} đã gửi bản thảo tin bài \"{articleTitle}\". Xem luôn nào!!!");
                    // If the parent role has no users, or no parent role was found, the combined
                    // "PTP_PHONG_VIEN"/"TP_PHONG_VIEN" list is used instead.
                    await HandleAction(applicationId, tppvTheoPhongBanIds.Count > 0 ? tppvTheoPhongBanIds : tppvIds, model, module, notificationTitle, msg, icon, actor, actionType);
                    return;
                }

                if (model.WorkflowState == "Đã xuất bản")
                {
                    icon = "😍";
                    notificationTitle = "Yeah, Xuất bản rồi !!!";
                    msg.Clear();
                    msg.Append($"{role?.Name}: {actor.FullName} đã duyệt xuất bản tin bài \"{articleTitle}\". Xem luôn nào!!!");
                    // Only the article's creator is notified. A null CreatedByUserId becomes
                    // Guid.Empty.
                    await HandleAction(applicationId, new List<Guid> { model.CreatedByUserId ?? Guid.Empty }, model, module, notificationTitle, msg, icon, actor, actionType);
                    return;
                }

                // All four return states share one title, icon and message. The inner branches
                // only choose the recipients: the creator for the first two states, the
                // "PTP_PHONG_VIEN"/"TP_PHONG_VIEN" list for the third, and the editor found in the
                // ACL for the last.
                if (model.WorkflowState == "Bị TPP PV trả lại cho PV,CTV" || model.WorkflowState == "Bị TPP TKTS trả lại cho PV,CTV"
                    || model.WorkflowState == "Bị TPP TKTS trả lại cho TPPV" || model.WorkflowState == "Bị PTBT,TBT trả lại")
                {
                    icon = "😭";
                    notificationTitle = "Bị từ chối rồi !!!";
                    msg.Clear();
                    msg.Append($"{role?.Name}: {actor.FullName} đã từ chối tin bài  \"{articleTitle}\". Xem ngay!");
                    if (model.WorkflowState == "Bị TPP PV trả lại cho PV,CTV" || model.WorkflowState == "Bị TPP TKTS trả lại cho PV,CTV")
                    {
                        await HandleAction(applicationId, new List<Guid> { model.CreatedByUserId ?? Guid.Empty }, model, module, notificationTitle, msg, icon, actor, actionType);
                    }
                    else if (model.WorkflowState == "Bị TPP TKTS trả lại cho TPPV")
                    {
                        await HandleAction(applicationId, tppvIds, model, module, notificationTitle, msg, icon, actor, actionType);
                    }
                    else if (model.WorkflowState == "Bị PTBT,TBT trả lại")
                    {
                        await HandleAction(applicationId, new List<Guid> { btvId }, model, module, notificationTitle, msg, icon, actor, actionType);
                    }
                    // Returning here keeps the generic message below from being built or sent for
                    // these states.
                    return;
                }

                // The generic message is prepared before the state is tested. Any state not
                // matched by the branches below falls through and sends nothing.
                icon = "💥";
                notificationTitle = "Xử lý tin bài gấp !!!";
                msg.Clear();
                msg.Append($"{role?.Name}: {actor.FullName} đã chuyển xử lý tin bài \"{articleTitle}\". Xem luôn thôi !!!");

                // Both states go to the merged "PTP_TKTS_BDT"/"TP_TKTS_BDT" list.
                if (model.WorkflowState == "Chờ TPP TKTS phân công biên tập" || model.WorkflowState == "Chờ TPP TKTS duyệt")
                {
                    await HandleAction(applicationId, tktsIds, model, module, notificationTitle, msg, icon, actor, actionType);
                }
                else if (model.WorkflowState == "Chờ BTV biên tập")
                {
                    await HandleAction(applicationId, new List<Guid> { btvId }, model, module, notificationTitle, msg, icon, actor, actionType);
                }
                else if (model.WorkflowState == "Chờ PTBT duyệt")
                {
                    await HandleAction(applicationId, ptbtIds, model, module, notificationTitle, msg, icon, actor, actionType);
                }
                else if (model.WorkflowState == "Chờ TBT duyệt")
                {
                    await HandleAction(applicationId, tbtIds, model, module, notificationTitle, msg, icon, actor, actionType);
                }

            }
        }

        /// <summary>
        /// Only Notification and Email are handled. Any other ActionTypeEnum value sends nothing.
        /// </summary>
        public virtual async Task HandleAction(Guid applicationId, List<Guid> userIds, ArticleBaseModel model, string module, string title, StringBuilder msg, string icon, RequestUser actor, ActionTypeEnum actionType)
        {
            if (actionType == ActionTypeEnum.Notification)
            {
                await HandleSendNotification(applicationId, userIds, model, module, title, msg, icon, actor);
            }
            else if (actionType == ActionTypeEnum.Email)
            {
                await HandleSendEmail(applicationId, userIds, model, module, title, msg, icon, actor);
            }
        }

        public virtual async Task HandleSendNotification(Guid applicationId, List<Guid> receivers, ArticleBaseModel newEntity, string module, string title, StringBuilder msg, string icon, RequestUser actor)
        {
            try
            {
                // The StringBuilder is turned into text only at this point, so the message is
                // whatever was appended last by HandleCommunication.
                await _notificationSender.SaveAsync(applicationId, CreateNotificationRequestModel(applicationId, newEntity, receivers, module, title, msg.ToString(), icon), actor);

            }
            catch (Exception ex)
            {
                // The exception is logged to the console and swallowed, so the caller never learns
                // the notification failed.
                Console.WriteLine(ex.Message);
            }

        }

        public virtual async Task HandleSendEmail(Guid applicationId, List<Guid> receivers, ArticleBaseModel newEntity, string module, string title, StringBuilder msg, string icon, RequestUser actor)
        {
            // Subject and body are built once, outside the try, and every recipient gets the same
            // text. An exception from reading the template therefore reaches the caller, while
            // failures in the lookup or sending below are only logged.
            var subject = await GenerateEmailTitle(newEntity);
            string emailBody = await GenerateEmailBody(msg, newEntity, newEntity.Id);
            try
            {
                // ListUsersAsync turns the ids into users with email addresses. If the lookup
                // itself throws, the outer catch logs it and no mail goes out.
                foreach (var user in await _userService.ListUsersAsync(applicationId, receivers))
                {
                    // One recipient's failure does not stop the mail to the others.
                    try
                    {
                        await _emailService.SendEmail(applicationId, user.Email, subject, emailBody);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        }

        public virtual NotificationsRequestModel CreateNotificationRequestModel(Guid applicationId, ArticleBaseModel entity, IEnumerable<Guid> receivers, string module, string title, string message, string icon)
        {
            // ObjectCode is always empty. ToList materializes the receivers, so a lazy sequence is
            // enumerated here.
            NotificationsRequestModel notificationsRequestModel = new NotificationsRequestModel()
            {
                Icon = icon,
                ObjectId = entity.Id,
                ObjectCode = string.Empty,
                Module = module,
                ApplicationId = applicationId,
                Title = title,
                Receivers = receivers.ToList(),
                Message = message,
            };

            return notificationsRequestModel;
        }

        public virtual async Task<string> GenerateEmailBody(StringBuilder msg, ArticleBaseModel article, Guid id)
        {
            // For an id ending in ...42, the link is
            // "{Host}/#/portal-management/news-article/workflow/by-me?id=...42". It always points
            // to the "by-me" workflow view.
            var urlArticle = $"{Host}/#/portal-management/news-article/workflow/by-me?id={id}";
            // The template file is read from disk on every call, and each @Model token is replaced
            // in the order shown. Missing values become empty strings. Dates use the "dd/MM/yyyy
            // HH:mm" format. The reporter is the first author's AuthorName, or empty when there
            // are no authors or that name is null. The title is inserted raw here, while the
            // subject uses the HTML-stripped form.
            string body = File.ReadAllText(Path.Combine(_webHostEnvironment.WebRootPath, "_EmailTemplate.html"))
                    .Replace("@Model.Content", msg.ToString())
                    .Replace("@Model.URL", urlArticle)
                    .Replace("@Model.Status", !string.IsNullOrWhiteSpace(article.WorkflowState) ? article.WorkflowState : string.Empty)
                    .Replace("@Model.CreatedOnDate", article.CreatedOnDate.HasValue ? article.CreatedOnDate.Value.ToString("dd/MM/yyyy HH:mm") : string.Empty)
                    .Replace("@Model.LastModifiedOnDate", article.LastModifiedOnDate.HasValue ? article.LastModifiedOnDate.Value.ToString("dd/MM/yyyy HH:mm") : string.Empty)
                    .Replace("@Model.Title", !string.IsNullOrWhiteSpace(article.Title) ? article.Title : string.Empty)
                    .Replace("@Model.Reporter", article.Authors != null && article.Authors.Any() ? article.Authors.First().AuthorName ?? string.Empty : string.Empty);
            return body;
        }
        public virtual async Task<string> GenerateEmailTitle(ArticleBaseModel newEntity)
        {
            var articleTitle = NewHelper.StripHtml(newEntity.Title);
            // Type "news-article" maps to "BÁO ĐIỆN TỬ" and "newspaper-article" to "BÁO IN". Any
            // other type yields an empty prefix, which gives a subject like "THÔNG BÁO XỬ LÝ TIN
            // BÀI : title".
            var news = newEntity.Type == "news-article" ? "BÁO ĐIỆN TỬ" : (newEntity.Type == "newspaper-article" ? "BÁO IN" : "");
            var subject = "THÔNG BÁO XỬ LÝ TIN BÀI " + news + ": " + articleTitle;
            return subject;
        }
    }
}
