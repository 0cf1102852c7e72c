/*
 * Runs after an application is saved and imports role definitions from a JSON file into that
 * application. It does this only when the application is newly created.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GALREVAN.News.Business.Interceptors;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.UsersMng.ImportExportBusiness;
using System;
using System.Threading.Tasks;

namespace GALREVAN.News.SaveBusiness.Interceptors
{
    public class CreateNewsRolesForNewApplicationInterceptor : CreateNewsBaseIntercep, IApplicationAfterSavedInterceptor
    {
        private readonly IRoleImportExportService _roleImportExportService;
        public int Order { get; } = 91;

        public CreateNewsRolesForNewApplicationInterceptor(IHostEnvironment hostEnvironment, IRoleImportExportService roleImportExportService, IConfiguration configuration)
            : base(hostEnvironment, configuration)
        {
            _roleImportExportService = roleImportExportService;
        }

        public async Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor)
        {
            // A non-null old application means the save was an update, so existing applications
            // never get the roles imported again.
            if (oldApplication != null)
                return;

            var applicationId = updatedApplication.Id;
            // The base class builds the import file path from the name "roles". The roles are then
            // imported under the saved application's Id.
            var filePath = CreatePathFileImport("roles");
            await _roleImportExportService.ImportJsonRoles(applicationId, filePath);
        }
    }
}
