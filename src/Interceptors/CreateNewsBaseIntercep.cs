/*
 * Works out which JSON file to import for a named object type: today's dated export for the
 * configured application if it exists, otherwise that application's fixed business file.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace GALREVAN.News.Business.Interceptors;

public class CreateNewsBaseIntercep
{
    private readonly IHostEnvironment _hostEnvironment;
    private readonly IConfiguration _configuration;
    private readonly string StaticFolder = "wwwroot";

    public CreateNewsBaseIntercep(IHostEnvironment hostEnvironment, IConfiguration configuration)
    {
        _hostEnvironment = hostEnvironment;
        _configuration = configuration;
    }

    public virtual string CreatePathFileImport(string objectName)
    {
        var date = DateTime.Now.ToString("yyyyMMdd");
        var fileName = objectName + "_" + date + ".json";
        var appId = _configuration["Appsettings:ApplicationId"];
        var contentRootPath = _hostEnvironment.ContentRootPath;
        // For objectName "rights" this gives
        // {ContentRoot}/wwwroot/exports/{ApplicationId}/rights_{yyyyMMdd}.json, using the local
        // date.
        var jsonFilePathMain = Path.Combine(Path.Combine(contentRootPath, StaticFolder, "exports", appId), fileName);

        // The fallback path is returned without its own existence check.
        if (!File.Exists(jsonFilePathMain))
        {
            jsonFilePathMain = Path.Combine(Path.Combine(contentRootPath, StaticFolder, "business", appId),
                "news_" + objectName + ".json");
        }

        return jsonFilePathMain;
    }
}
