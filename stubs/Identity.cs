// Stand-in for the GALREVAN platform (GALREVAN.Identity, GALREVAN.UsersMng, GALREVAN.ApplicationMng):
// roles, users, rights and applications kept in memory per application, the JSON import of
// rights and roles, and the application save that runs its after-save interceptors. Not the
// platform's code; see README.md.
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.DB.Entities
{
    /// <summary>
    /// Keeps rights, roles, users and user-role links in concurrent dictionaries keyed by
    /// application id, so the same code or id can exist separately in each application; a right
    /// saved again under an existing code replaces the stored one. The JSON import gives every
    /// right and role a new Guid and links a role to its parent through ParentCode, so a repeated
    /// Code, or a ParentCode missing from the same file, throws. AddUser looks roles up by code and
    /// throws for a missing one, so roles must be saved first. ApplicationService stores the
    /// application, then awaits its interceptors in ascending Order, passing the previous value,
    /// which is null on the first save.
    /// </summary>
    public class IdmRight
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Code { get; set; }
        public string GroupCode { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsSystem { get; set; }
    }
}

namespace GALREVAN.Identity.Models.Models
{
    public class RoleModel
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public Guid? ParentId { get; set; }
    }
}

namespace GALREVAN.Identity.Models.UserModels
{
    public class UserModel
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
    }
}

namespace GALREVAN.Identity.Constants.RightEnums.Base
{
    public enum BaseCategoryRights
    {
        [Display(GroupName = "BaseCategory", Description = "Can read categories")]
        Read = 0x10001,
        [Display(GroupName = "BaseCategory", Description = "Can update categories")]
        Update = 0x10002
    }
}

namespace GALREVAN.Identity.Constants.RightEnums
{
    public enum ApplicationManagementRights
    {
        [Display(GroupName = "ApplicationMng", Description = "Can read applications")]
        Read = 0x20001,
        [Display(GroupName = "ApplicationMng", Description = "Can update applications")]
        Update = 0x20002
    }

    public enum FileMngRights
    {
        [Display(GroupName = "FileMng", Description = "Can read folders")]
        Read = 0x30001,
        [Display(GroupName = "FileMng", Description = "Can update folders")]
        Update = 0x30002
    }

    public enum MetadataRights
    {
        [Display(GroupName = "Metadata", Description = "Can read metadata")]
        Read = 0x40001,
        [Display(GroupName = "Metadata", Description = "Can update metadata")]
        Update = 0x40002
    }

    public enum FileRights
    {
        [Display(GroupName = "File", Description = "Can read files")]
        Read = 0x50001,
        [Display(GroupName = "File", Description = "Can upload files")]
        Upload = 0x50002
    }
}

namespace GALREVAN.Identity.Business
{
    public interface IRightRepository
    {
        Task SaveAsync(Guid applicationId, List<IdmRight> rights, Guid actorId);
    }

    public interface IRoleService
    {
        Task<IEnumerable<RoleModel>> ListAllAsync(Guid applicationId);
        Task<RoleModel> FindAsync(Guid applicationId, Guid id);
        Task<RoleModel> FindRoleAsync(Guid applicationId, string code);
        Task<IEnumerable<UserModel>> ListUsersInRoleAsync(Guid applicationId, Guid roleId);
    }

    public interface IUserService
    {
        Task<IEnumerable<UserModel>> ListUsersAsync(Guid applicationId, IEnumerable<Guid> ids);
    }

    public interface IUserMapRoleService
    {
        Task<IEnumerable<Guid>> GetUserIdsByRoleAsync(Guid applicationId, Guid roleId);
    }

    /// <summary>
    /// Rights, roles, users and user-role maps per application. The host adds users and maps them
    /// to roles; rights and roles come from the import or from IRightRepository.
    /// </summary>
    public class InMemoryIdentityStore : IRightRepository, IRoleService, IUserService, IUserMapRoleService
    {
        public ConcurrentDictionary<(Guid ApplicationId, string Code), IdmRight> Rights { get; } = new();
        private readonly ConcurrentDictionary<(Guid, Guid), RoleModel> _roles = new();
        private readonly ConcurrentDictionary<(Guid, Guid), UserModel> _users = new();
        private readonly ConcurrentDictionary<(Guid, Guid, Guid), bool> _userRoles = new();

        public Task SaveAsync(Guid applicationId, List<IdmRight> rights, Guid actorId)
        {
            foreach (var right in rights)
            {
                right.ApplicationId = applicationId;
                Rights[(applicationId, right.Code)] = right;
            }
            return Task.CompletedTask;
        }

        public void SaveRole(Guid applicationId, RoleModel role)
        {
            role.ApplicationId = applicationId;
            _roles[(applicationId, role.Id)] = role;
        }

        /// <summary>For the host: adds a user to an application and maps it to the roles with these codes.</summary>
        public UserModel AddUser(Guid applicationId, UserModel user, params string[] roleCodes)
        {
            _users[(applicationId, user.Id)] = user;
            foreach (var code in roleCodes)
            {
                var role = FindRoleAsync(applicationId, code).Result ?? throw new ArgumentException("RoleNotFound: " + code);
                _userRoles[(applicationId, role.Id, user.Id)] = true;
            }
            return user;
        }

        public Task<IEnumerable<RoleModel>> ListAllAsync(Guid applicationId)
        {
            return Task.FromResult<IEnumerable<RoleModel>>(_roles.Values.Where(x => x.ApplicationId == applicationId).OrderBy(x => x.Code).ToList());
        }

        public Task<RoleModel> FindAsync(Guid applicationId, Guid id)
        {
            _roles.TryGetValue((applicationId, id), out var role);
            return Task.FromResult(role);
        }

        public Task<RoleModel> FindRoleAsync(Guid applicationId, string code)
        {
            return Task.FromResult(_roles.Values.FirstOrDefault(x => x.ApplicationId == applicationId && x.Code == code));
        }

        public async Task<IEnumerable<UserModel>> ListUsersInRoleAsync(Guid applicationId, Guid roleId)
        {
            return await ListUsersAsync(applicationId, await GetUserIdsByRoleAsync(applicationId, roleId));
        }

        public Task<IEnumerable<UserModel>> ListUsersAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var users = ids.Distinct().Select(id => _users.TryGetValue((applicationId, id), out var user) ? user : null)
                .Where(x => x != null).ToList();
            return Task.FromResult<IEnumerable<UserModel>>(users);
        }

        public Task<IEnumerable<Guid>> GetUserIdsByRoleAsync(Guid applicationId, Guid roleId)
        {
            return Task.FromResult<IEnumerable<Guid>>(_userRoles.Keys.Where(x => x.Item1 == applicationId && x.Item2 == roleId)
                .Select(x => x.Item3).ToList());
        }
    }
}

namespace GALREVAN.UsersMng.ImportExportBusiness
{
    using GALREVAN.Identity.Business;

    public interface IRightImportExportService
    {
        Task ImportJsonRights(Guid applicationId, string filePath);
    }

    public interface IRoleImportExportService
    {
        Task ImportJsonRoles(Guid applicationId, string filePath);
    }

    /// <summary>One role of a roles file; ParentCode names another role of the same file.</summary>
    public class RoleImportModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string ParentCode { get; set; }
    }

    /// <summary>Reads a JSON array of rights or roles and stores them for the application.</summary>
    public class JsonImportExportService : IRightImportExportService, IRoleImportExportService
    {
        private readonly InMemoryIdentityStore _store;

        public JsonImportExportService(InMemoryIdentityStore store)
        {
            _store = store;
        }

        public async Task ImportJsonRights(Guid applicationId, string filePath)
        {
            var rights = JsonConvert.DeserializeObject<List<IdmRight>>(await File.ReadAllTextAsync(filePath));
            rights.ForEach(x => x.Id = Guid.NewGuid());
            await _store.SaveAsync(applicationId, rights, Guid.Empty);
        }

        public async Task ImportJsonRoles(Guid applicationId, string filePath)
        {
            var items = JsonConvert.DeserializeObject<List<RoleImportModel>>(await File.ReadAllTextAsync(filePath));
            var roles = items.ToDictionary(x => x.Code, x => new RoleModel { Id = Guid.NewGuid(), Code = x.Code, Name = x.Name });
            foreach (var item in items)
            {
                var role = roles[item.Code];
                if (!string.IsNullOrEmpty(item.ParentCode))
                    role.ParentId = roles[item.ParentCode].Id;
                _store.SaveRole(applicationId, role);
            }
        }
    }
}

namespace GALREVAN.ApplicationMng.Entities
{
    public class SystemApplication
    {
        public Guid Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }
}

namespace GALREVAN.ApplicationMng.Business.Interceptors
{
    public interface IApplicationAfterSavedInterceptor
    {
        int Order { get; }
        Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor);
    }
}

namespace GALREVAN.ApplicationMng.Business
{
    /// <summary>The platform's application save: stores it, then runs the after-save interceptors in Order.</summary>
    public class ApplicationService
    {
        private readonly ConcurrentDictionary<Guid, SystemApplication> _applications = new();
        private readonly IEnumerable<IApplicationAfterSavedInterceptor> _afterSavedInterceptors;

        public ApplicationService(IEnumerable<IApplicationAfterSavedInterceptor> afterSavedInterceptors)
        {
            _afterSavedInterceptors = afterSavedInterceptors;
        }

        public async Task<SystemApplication> SaveAsync(SystemApplication application, RequestUser actor)
        {
            _applications.TryGetValue(application.Id, out var oldApplication);
            _applications[application.Id] = application;
            foreach (var interceptor in _afterSavedInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(oldApplication, application, actor);
            return application;
        }
    }
}
