/*
 * Drives article workflow state changes the way the platform runs them and checks three effects:
 * rewritten ACLs, in-memory notifications and outbox emails. Articles are stored through the
 * article repository, then moved with PatchWorkflowStateAsync. Notifications and emails arrive
 * asynchronously, so tests poll with WaitUntil. The sender and outbox are shared by every test on
 * the host, so each lookup filters by the test's own application id. Users are registered under
 * role codes that the target state names must match exactly as strings.
 */
using GALREVAN.EmailService.Business;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NotificationService.Models;
using GALREVAN.NotificationService.Sender;

namespace GALREVAN.News.Business.Tests;

/// <summary>Workflow state patches, run as the platform runs them: interceptors, save, Hangfire jobs.</summary>
[Collection("platform")]
public class WorkflowTests(PlatformHost host)
{
    /// <summary>
    /// The title holds HTML markup; messages and subjects later expect the tag-stripped form "Giá
    /// vàng tăng".
    /// </summary>
    private async Task<ArticleResponseModel> NewArticleAsync(Guid appId, RequestUser creator, string state, params ACLItem[] acl)
    {
        return await host.Get<IArticleRepository>().SaveAsync(appId, new ArticleBaseModel
        {
            Id = Guid.NewGuid(),
            Title = "<p>Giá vàng <b>tăng</b></p>",
            Type = "news-article",
            WorkflowState = state,
            Authors = new() { new ArticleAuthor { AuthorName = "Nguyễn An" } },
            ACLObject = new ACLObject { ACLItems = acl.ToList() }
        }, false, creator);
    }

    private Task<ArticleResponseModel> PatchAsync(Guid appId, Guid id, string state, RequestUser actor)
        => host.Get<IArticleService>().PatchWorkflowStateAsync(appId, id, state, actor);

    /// <summary>
    /// Polls until any notification for the application appears, then requires that exactly one was
    /// sent by that point.
    /// </summary>
    private async Task<NotificationsRequestModel> NotificationAsync(Guid appId)
    {
        var sent = host.Get<InMemoryNotificationSender>().Sent;
        await PlatformHost.WaitUntil(() => sent.Any(x => x.ApplicationId == appId));
        return Assert.Single(sent, x => x.ApplicationId == appId);
    }

    [Fact]
    public async Task SendToDepartmentHead_GivesParentRoleTheApprovalAcl()
    {
        var appId = await host.NewApplicationAsync();
        var reporter = host.AddUser(appId, "an", "PV_PHONG_VANXA");
        var article = await NewArticleAsync(appId, reporter, "Nháp",
            new ACLItem { ObjectId = reporter.UserId.ToString(), ObjectType = ObjectType.Principal, AccessType = AccessType.View });

        // Moving to this state, by an actor with a reporter role, replaces the whole ACL with one
        // item. That item names the parent of the actor's role, as seeded by the role import.
        var saved = await PatchAsync(appId, article.Id, "Chờ TPP PV duyệt", reporter);

        var item = Assert.Single(saved.ACLObject.ACLItems);
        Assert.Equal("TPPV_PHONG_VANXA", item.ObjectCode);
        Assert.Equal(ObjectType.Role, item.ObjectType);
        // The parent role gets the combined approval flags, not just the View the reporter held.
        Assert.Equal(AccessType.Execute | AccessType.Delegate | AccessType.Approve | AccessType.Reject | AccessType.View, item.AccessType);
        // The ACL object is also bound to the article id.
        Assert.Equal(article.Id.ToString(), saved.ACLObject.ObjectId);
    }

    [Fact]
    public async Task OtherStateOrActorWithoutReporterRole_LeavesAclAlone()
    {
        var appId = await host.NewApplicationAsync();
        var reporter = host.AddUser(appId, "an", "PV_PHONG_VANXA");
        var editor = host.AddUser(appId, "btv", "BIEN_TAP_VIEN");
        var article = await NewArticleAsync(appId, reporter, "Nháp",
            new ACLItem { ObjectId = reporter.UserId.ToString(), ObjectType = ObjectType.Principal, AccessType = AccessType.View });

        // Any other target state leaves the existing principal item untouched.
        var other = await PatchAsync(appId, article.Id, "Chờ TPP TKTS duyệt", reporter);
        // This second patch starts from the state the first one left. It shows that an actor
        // lacking the reporter role leaves the ACL alone even for the approval state.
        var noReporterRole = await PatchAsync(appId, article.Id, "Chờ TPP PV duyệt", editor);

        Assert.Equal(reporter.UserId.ToString(), Assert.Single(other.ACLObject.ACLItems).ObjectId);
        Assert.Equal(reporter.UserId.ToString(), Assert.Single(noReporterRole.ACLObject.ACLItems).ObjectId);
    }

    [Fact]
    public async Task StateChange_NotifiesUsersOfTheRolesTheStateNames()
    {
        var appId = await host.NewApplicationAsync();
        var reporter = host.AddUser(appId, "an", "PV_PHONG_KINHTE");
        var head = host.AddUser(appId, "tkts", "TP_TKTS_BDT");
        var deputy = host.AddUser(appId, "ptkts", "PTP_TKTS_BDT");
        // This user holds a role the target state does not name, so it must not appear among the
        // receivers.
        host.AddUser(appId, "tbt", "TONG_BIEN_TAP");
        // The article is created already in a non-initial state, so the patch is a real change
        // between two review states.
        var article = await NewArticleAsync(appId, reporter, "Chờ TPP PV duyệt");

        await PatchAsync(appId, article.Id, "Chờ TPP TKTS duyệt", reporter);

        var notification = await NotificationAsync(appId);
        // Both sides are sorted because receiver order is not fixed.
        Assert.Equal(new[] { head.UserId, deputy.UserId }.OrderBy(x => x), notification.Receivers.OrderBy(x => x));
        Assert.Equal("Xử lý tin bài gấp !!!", notification.Title);
        // The message combines the actor's role name, the user name and the tag-stripped title.
        Assert.Equal("Phóng viên Phòng Kinh Tế: User an đã chuyển xử lý tin bài \"Giá vàng tăng\". Xem luôn thôi !!!", notification.Message);
        Assert.Equal("article", notification.Module);
        Assert.Equal(article.Id, notification.ObjectId);
    }

    [Fact]
    public async Task SentForReviewByActorWithoutParentRole_NotifiesTheReporterHeads()
    {
        var appId = await host.NewApplicationAsync();
        var editor = host.AddUser(appId, "btv", "BIEN_TAP_VIEN");
        var head = host.AddUser(appId, "tppv", "TP_PHONG_VIEN");
        var article = await NewArticleAsync(appId, editor, "Nháp");

        // The editor's role has no parent holding the approval state. The notification instead
        // goes to the user of the role named by the state.
        await PatchAsync(appId, article.Id, "Chờ TPP PV duyệt", editor);

        var notification = await NotificationAsync(appId);
        Assert.Equal(head.UserId, Assert.Single(notification.Receivers));
        Assert.Equal("Biên tập viên: User btv đã gửi bản thảo tin bài \"Giá vàng tăng\". Xem luôn nào!!!", notification.Message);
    }

    [Fact]
    public async Task Published_NotifiesTheCreator()
    {
        var appId = await host.NewApplicationAsync();
        var reporter = host.AddUser(appId, "an", "PV_PHONG_KINHTE");
        var chief = host.AddUser(appId, "tbt", "TONG_BIEN_TAP");
        var article = await NewArticleAsync(appId, reporter, "Chờ TBT duyệt");

        // Publishing notifies the creator, not the actor who published.
        await PatchAsync(appId, article.Id, "Đã xuất bản", chief);

        var notification = await NotificationAsync(appId);
        Assert.Equal(reporter.UserId, Assert.Single(notification.Receivers));
        Assert.Equal("Yeah, Xuất bản rồi !!!", notification.Title);
    }

    [Fact]
    public async Task ReturnedByChiefEditor_GoesToTheEditorInTheAcl()
    {
        var appId = await host.NewApplicationAsync();
        var reporter = host.AddUser(appId, "an", "PV_PHONG_KINHTE");
        host.AddUser(appId, "btv1", "BIEN_TAP_VIEN");
        var editor = host.AddUser(appId, "btv2", "BIEN_TAP_VIEN");
        var chief = host.AddUser(appId, "tbt", "TONG_BIEN_TAP");
        // Two users share the editor role, but only the one holding ManageStatus in the ACL may
        // receive the returned article.
        var article = await NewArticleAsync(appId, reporter, "Chờ TBT duyệt",
            new ACLItem { ObjectId = editor.UserId.ToString(), ObjectType = ObjectType.Principal, AccessType = AccessType.ManageStatus });

        await PatchAsync(appId, article.Id, "Bị PTBT,TBT trả lại", chief);

        var notification = await NotificationAsync(appId);
        Assert.Equal(editor.UserId, Assert.Single(notification.Receivers));
        Assert.Equal("Bị từ chối rồi !!!", notification.Title);
    }

    [Fact]
    public async Task UnchangedState_SendsNothing()
    {
        var appId = await host.NewApplicationAsync();
        var reporter = host.AddUser(appId, "an", "PV_PHONG_KINHTE");
        host.AddUser(appId, "tkts", "TP_TKTS_BDT");
        var article = await NewArticleAsync(appId, reporter, "Chờ TPP TKTS duyệt");

        await PatchAsync(appId, article.Id, "Chờ TPP TKTS duyệt", reporter);
        // Absence cannot be polled for, so a fixed delay gives the asynchronous jobs time to run
        // before asserting that nothing was sent.
        await Task.Delay(1000);

        Assert.DoesNotContain(host.Get<InMemoryNotificationSender>().Sent, x => x.ApplicationId == appId);
        // An unchanged state must produce neither a notification nor an email.
        Assert.DoesNotContain(host.Get<OutboxEmailService>().Outbox, x => x.ApplicationId == appId);
    }

    [Fact]
    public async Task StateChange_EmailsEachReceiverFromTheTemplate()
    {
        var appId = await host.NewApplicationAsync();
        var reporter = host.AddUser(appId, "an", "PV_PHONG_KINHTE");
        host.AddUser(appId, "binh", "TPPV_PHONG_KINHTE");
        // Two users hold the parent role, so one email is expected for each.
        host.AddUser(appId, "chi", "TPPV_PHONG_KINHTE");
        var article = await NewArticleAsync(appId, reporter, "Nháp");

        await PatchAsync(appId, article.Id, "Chờ TPP PV duyệt", reporter);

        var outbox = host.Get<OutboxEmailService>().Outbox;
        // Waits for exactly two emails, because they arrive asynchronously.
        await PlatformHost.WaitUntil(() => outbox.Count(x => x.ApplicationId == appId) == 2);
        // Sorted by recipient so the assertions below do not depend on send order.
        var mails = outbox.Where(x => x.ApplicationId == appId).OrderBy(x => x.To).ToList();
        Assert.Equal(new[] { "binh@news.test", "chi@news.test" }, mails.Select(x => x.To));
        var mail = mails[0];
        Assert.Equal("THÔNG BÁO XỬ LÝ TIN BÀI BÁO ĐIỆN TỬ: Giá vàng tăng", mail.Subject);
        // No unrendered template tokens may remain in the body.
        Assert.DoesNotContain("@Model.", mail.Body);
        // The link embeds the article id.
        Assert.Contains($"https://admin.test/#/portal-management/news-article/workflow/by-me?id={article.Id}", mail.Body);
        Assert.Contains("Phóng viên Phòng Kinh Tế: User an đã gửi bản thảo tin bài \"Giá vàng tăng\". Xem luôn nào!!!", mail.Body);
        Assert.Contains("Chờ TPP PV duyệt", mail.Body);
        Assert.Contains("Nguyễn An", mail.Body);
        // CreatedOnDate is set by the save, and the template renders it as dd/MM/yyyy HH:mm.
        Assert.Contains(article.CreatedOnDate!.Value.ToString("dd/MM/yyyy HH:mm"), mail.Body);
    }
}
