// Host example: does the platform's part (the platform stand-in, Hangfire in memory with a server)
// and loads the news module through AddNewsBusiness, then raises two platform events.
using Hangfire;
using GALREVAN.ApplicationMng.Business;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.EmailService.Business;
using GALREVAN.Framework;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.News.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.NewsMng.Business.Models;
using GALREVAN.NotificationService.Sender;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.UseUrls("http://127.0.0.1:0");
builder.Services.AddGalrevanPlatform();
builder.Services.AddNewsBusiness();
builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
builder.Services.AddHangfireServer(options => options.SchedulePollingInterval = TimeSpan.FromSeconds(1));
var app = builder.Build();
await app.StartAsync();
var services = app.Services;

// A new application: the module imports its news rights and roles.
var admin = new RequestUser { UserId = Guid.NewGuid(), UserName = "admin", FullName = "Quản trị", ListRoles = { "TONG_BIEN_TAP" } };
var application = await services.GetRequiredService<ApplicationService>()
    .SaveAsync(new SystemApplication { Id = Guid.NewGuid(), Code = "bao-demo", Name = "Báo demo" }, admin);
var appId = application.Id;
var identity = services.GetRequiredService<InMemoryIdentityStore>();
Console.WriteLine($"Application {application.Code}: {(await identity.ListAllAsync(appId)).Count()} roles, {identity.Rights.Keys.Count(x => x.ApplicationId == appId)} rights imported");

// A reporter sends a draft to the head of the department.
identity.AddUser(appId, new UserModel { Id = Guid.NewGuid(), UserName = "binh", FullName = "Trần Bình", Email = "binh@news.example" }, "TPPV_PHONG_KINHTE");
var reporter = identity.AddUser(appId, new UserModel { Id = Guid.NewGuid(), UserName = "an", FullName = "Nguyễn An", Email = "an@news.example" }, "PV_PHONG_KINHTE");
var actor = new RequestUser { UserId = reporter.Id, UserName = reporter.UserName, FullName = reporter.FullName, ListRoles = { "PV_PHONG_KINHTE" } };
var article = await services.GetRequiredService<IArticleRepository>().SaveAsync(appId, new ArticleBaseModel
{
    Id = Guid.NewGuid(),
    Title = "<b>Giá xăng giảm</b>",
    Type = "news-article",
    WorkflowState = "Nháp",
    ACLObject = new()
}, false, actor);
await services.GetRequiredService<IArticleService>().PatchWorkflowStateAsync(appId, article.Id, "Chờ TPP PV duyệt", actor);

// The notification and the e-mail are sent by Hangfire jobs.
var notifications = services.GetRequiredService<InMemoryNotificationSender>().Sent;
var outbox = services.GetRequiredService<OutboxEmailService>().Outbox;
for (var i = 0; i < 100 && (notifications.IsEmpty || outbox.IsEmpty); i++)
    await Task.Delay(100);
foreach (var notification in notifications)
    Console.WriteLine($"Notification to {notification.Receivers.Count} user(s): {notification.Icon} {notification.Title} - {notification.Message}");
foreach (var mail in outbox)
    Console.WriteLine($"E-mail to {mail.To}: {mail.Subject}");

await app.StopAsync();
await app.DisposeAsync();
