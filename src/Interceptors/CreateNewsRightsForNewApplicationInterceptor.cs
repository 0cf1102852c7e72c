/*
 * After an application is saved, imports a rights JSON file into it. The file path comes from the
 * base class's export-or-business lookup.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.UsersMng.ImportExportBusiness;

namespace GALREVAN.News.Business.Interceptors;

public class CreateNewsRightsForNewApplicationInterceptor: CreateNewsBaseIntercep, IApplicationAfterSavedInterceptor
{
    private readonly IRightImportExportService _rightImportExportService;

    public CreateNewsRightsForNewApplicationInterceptor(IRightImportExportService rightImportExportService, IHostEnvironment hostEnvironment, IConfiguration configuration) : base(
        hostEnvironment, configuration)
    {
        _rightImportExportService = rightImportExportService;
    }

    public int Order { get; } = 90;

    public async Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor)
    {
        // A non-null old application means an existing one was updated, so rights are imported
        // only for newly created applications.
        if (oldApplication != null)
            return;
        var applicationId = updatedApplication.Id;
        // Import failures are not caught here and reach the caller.
        string jsonFilePath = base.CreatePathFileImport("rights");
        await _rightImportExportService.ImportJsonRights(applicationId, jsonFilePath);
    }
}
