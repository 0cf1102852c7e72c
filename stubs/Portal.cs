// Stand-in for the GALREVAN platform (GALREVAN.PortalMng, GALREVAN.UrlMng, GALREVAN.NotificationService,
// GALREVAN.EmailService, GALREVAN.PersonalizationService): portal settings, URL records,
// notifications, an e-mail outbox and favourites (EF Core on SQLite). Not the platform's code;
// see README.md.
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.NotificationService.Models;
using GALREVAN.PersonalizationService.DB;
using GALREVAN.PersonalizationService.Entities;
using GALREVAN.PersonalizationService.Models.MyFavorite;
using GALREVAN.PortalMng.Business.Models;
using GALREVAN.UrlMng.Business.Models;

namespace GALREVAN.PortalMng.Business.Models
{
    public class PortalSetting
    {
        public string CacheHost { get; set; }
        public string CacheQueryParams { get; set; }
        public string HomePageUrl { get; set; }
        public string DefaultNewspaperArticlePageUrl { get; set; }
        public string NewsNewspaper { get; set; }
        public string WeekendNewspaper { get; set; }
        public string SpecialNewspaper { get; set; }
    }
}

namespace GALREVAN.PortalMng.Business
{
    public interface IPortalSettingService
    {
        Task<PortalSetting> GetPortalSetting(Guid applicationId);
    }

    /// <summary>Settings per application; an application without any gets empty settings.</summary>
    public class InMemoryPortalSettingService : IPortalSettingService
    {
        private readonly ConcurrentDictionary<Guid, PortalSetting> _settings = new();

        public Task<PortalSetting> GetPortalSetting(Guid applicationId)
        {
            return Task.FromResult(_settings.TryGetValue(applicationId, out var setting)
                ? setting.AutoMap<PortalSetting, PortalSetting>()
                : new PortalSetting());
        }

        /// <summary>For the host: sets an application's portal settings.</summary>
        public void Save(Guid applicationId, PortalSetting setting) => _settings[applicationId] = setting;
    }
}

namespace GALREVAN.UrlMng.Business.Models
{
    public class UrlModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Uri { get; set; }
        public string Type { get; set; }
        public DateTime CreatedOnDate { get; set; } = DateTime.UtcNow;
    }

    public class UrlQueryModel
    {
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
        public string Type { get; set; }
        public string Sort { get; set; }
        public string ResponseType { get; set; }
    }
}

namespace GALREVAN.UrlMng.Business
{
    public interface IUrlMngRepository
    {
        Task<Pagination<UrlModel>> GetAllAsync(Guid applicationId, UrlQueryModel query);
    }

    public interface IUrlMngService
    {
        Task<Pagination<UrlModel>> GetAllAsync(Guid applicationId, UrlQueryModel query);
    }

    /// <summary>URL records per application, filtered on Type, sorted by CreatedOnDate, paged.</summary>
    public class InMemoryUrlMngRepository : IUrlMngRepository, IUrlMngService
    {
        private readonly ConcurrentDictionary<(Guid, Guid), UrlModel> _urls = new();

        public Task<Pagination<UrlModel>> GetAllAsync(Guid applicationId, UrlQueryModel query)
        {
            var urls = _urls.Where(x => x.Key.Item1 == applicationId).Select(x => x.Value)
                .Where(x => string.IsNullOrEmpty(query.Type) || x.Type == query.Type);
            urls = query.Sort == "-CreatedOnDate" ? urls.OrderByDescending(x => x.CreatedOnDate) : urls.OrderBy(x => x.CreatedOnDate);
            return Task.FromResult(Pagination<UrlModel>.Create(urls, query.CurrentPage ?? 1, query.PageSize ?? 20));
        }

        /// <summary>For the host: adds a URL record to an application.</summary>
        public void Save(Guid applicationId, UrlModel url) => _urls[(applicationId, url.Id)] = url;
    }
}

namespace GALREVAN.NotificationService.Models
{
    public class NotificationsRequestModel
    {
        public Guid ApplicationId { get; set; }
        public Guid ObjectId { get; set; }
        public string ObjectCode { get; set; }
        public string Module { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Icon { get; set; }
        public List<Guid> Receivers { get; set; } = new List<Guid>();
    }
}

namespace GALREVAN.NotificationService.Sender
{
    public interface INotificationSender
    {
        Task SaveAsync(Guid applicationId, NotificationsRequestModel model, RequestUser actor);
    }

    /// <summary>Records each notification it is asked to send.</summary>
    public class InMemoryNotificationSender : INotificationSender
    {
        public ConcurrentQueue<NotificationsRequestModel> Sent { get; } = new();

        public Task SaveAsync(Guid applicationId, NotificationsRequestModel model, RequestUser actor)
        {
            model.ApplicationId = applicationId;
            Sent.Enqueue(model);
            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.EmailService.Business
{
    public interface IEmailService
    {
        Task SendEmail(Guid applicationId, string to, string subject, string body);
    }

    public class OutboxEmail
    {
        public Guid ApplicationId { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    /// <summary>Delivers mail into an in-memory outbox.</summary>
    public class OutboxEmailService : IEmailService
    {
        public ConcurrentQueue<OutboxEmail> Outbox { get; } = new();

        public Task SendEmail(Guid applicationId, string to, string subject, string body)
        {
            Outbox.Enqueue(new OutboxEmail { ApplicationId = applicationId, To = to, Subject = subject, Body = body });
            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.PersonalizationService.Entities
{
    public class MyFavoriteEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid? OwnerId { get; set; }
        public string? Name { get; set; }
        public string? LinkUrl { get; set; }
        public bool IsFavorite { get; set; }
        public string? TagIcon { get; set; }
        public string? TagColor { get; set; }
        public string? LabelsJson { get; set; }
        public string? RelatedObjsJson { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
        public Guid CreatedByUserId { get; set; }
        public Guid LastModifiedByUserId { get; set; }

        [NotMapped]
        public List<string> LabelsObjs
        {
            get => LabelsJson == null ? null : JsonConvert.DeserializeObject<List<string>>(LabelsJson);
            set => LabelsJson = value == null ? null : JsonConvert.SerializeObject(value);
        }

        [NotMapped]
        public List<RelatedObj> RelatedObjs
        {
            get => RelatedObjsJson == null ? null : JsonConvert.DeserializeObject<List<RelatedObj>>(RelatedObjsJson);
            set => RelatedObjsJson = value == null ? null : JsonConvert.SerializeObject(value);
        }
    }
}

namespace GALREVAN.PersonalizationService.Models.MyFavorite
{
    public class MyFavoriteQueryModel
    {
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
        public string Sort { get; set; }
        public string FullTextSearch { get; set; }
        public List<string> ListTextSearch { get; set; }
        public string OwnerId { get; set; }
        public string LinkUrl { get; set; }
        public bool? IsFavorite { get; set; }
    }
}

namespace GALREVAN.PersonalizationService.DB
{
    public class PersonalizationServiceDbContext : DbContext
    {
        public PersonalizationServiceDbContext(DbContextOptions<PersonalizationServiceDbContext> options) : base(options)
        {
            Database.EnsureCreated();
        }

        public DbSet<MyFavoriteEntity> MyFavorites { get; set; }
    }
}

namespace GALREVAN.PersonalizationService.Business.MyFavorite
{
    public interface IMyFavoriteService
    {
        Task<Pagination<MyFavoriteEntity>> GetAllAsync(Guid applicationId, MyFavoriteQueryModel query);
        Task<MyFavoriteEntity> SaveAsync(Guid applicationId, MyFavoriteEntity model, Guid actorId);
    }

    public class MyFavoriteService : IMyFavoriteService
    {
        private readonly PersonalizationServiceDbContext _dbContext;

        public MyFavoriteService(PersonalizationServiceDbContext dbContext, ILogger<MyFavoriteService> logger)
        {
            _dbContext = dbContext;
        }

        public Task<MyFavoriteEntity> FindAsync(Guid applicationId, Guid id)
        {
            return _dbContext.MyFavorites.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
        }

        public virtual Task<Pagination<MyFavoriteEntity>> GetAllAsync(Guid applicationId, MyFavoriteQueryModel query)
        {
            return _dbContext.MyFavorites.Where(x => x.ApplicationId == applicationId)
                .GetPagedAsync(query.CurrentPage ?? 1, query.PageSize ?? 20, query.Sort ?? "-LastModifiedOnDate");
        }

        public virtual async Task<MyFavoriteEntity> SaveAsync(Guid applicationId, MyFavoriteEntity model, Guid actorId)
        {
            model.ApplicationId = applicationId;
            model.LastModifiedOnDate = DateTime.Now;
            model.LastModifiedByUserId = actorId;
            var entity = await FindAsync(applicationId, model.Id);
            if (entity == null)
                _dbContext.MyFavorites.Add(model);
            else
                _dbContext.Entry(entity).CurrentValues.SetValues(model);
            await _dbContext.SaveChangesAsync();
            return model;
        }
    }
}
