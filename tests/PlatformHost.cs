/*
 * One web host is shared by every test class in the "platform" collection: InitializeAsync builds
 * it from in-memory settings, the platform and news registrations and in-memory Hangfire with a
 * server, and DisposeAsync stops it and deletes the temporary root. Storage, thumbnail output and
 * a loopback HTTP server all live under or beside that root, and tests read results back from
 * there. Helpers create applications and users through the platform's own services and poll for
 * conditions that become true in the background.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Text;
using Hangfire;
using GALREVAN.ApplicationMng.Business;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.News.Business;

namespace GALREVAN.News.Business.Tests;

/// <summary>
/// One host for all tests, built as the example builds it: the platform stand-in, AddNewsBusiness,
/// Hangfire in memory with a server. Each test works in its own new application.
/// </summary>
public sealed class PlatformHost : IAsyncLifetime
{
    /// <summary>
    /// Placed in configuration as Appsettings:ApplicationId.
    /// </summary>
    public const string BundledApplicationId = "b7d3c5a2-4e1f-4a8b-9c6d-2f0e1a3b5c7d";

    /// <summary>
    /// A new temporary directory per host instance; storage and thumbnails are configured under it
    /// and it is deleted recursively on dispose.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("news-tests-").FullName;
    public LocalHttpServer Http { get; } = new();
    public WebApplication App { get; private set; }
    public IServiceProvider Services => App.Services;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        // Port 0 lets the system pick a free port, so the host's own listener never clashes with
        // another process.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Settings go in from memory, so no appsettings file is needed. The thumbnail profiles
        // here (small 40×30, wide 64×16) are the sizes the thumbnail test checks.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Appsettings:ApplicationId"] = BundledApplicationId,
            ["Appsettings:Domain"] = "https://news.test",
            ["Appsettings:LanguageDefault"] = "vi",
            ["AdminFESettings:AdminUrl"] = "https://admin.test",
            ["FileSettings:StorageFolder"] = Path.Combine(Root, "storage"),
            ["FileSettings:BaseUrl"] = "https://files.test",
            ["ThumbnailConfiguration:OutputFolder"] = Path.Combine(Root, "thumbs"),
            ["ThumbnailConfiguration:Profiles:0:Name"] = "small",
            ["ThumbnailConfiguration:Profiles:0:Width"] = "40",
            ["ThumbnailConfiguration:Profiles:0:Height"] = "30",
            ["ThumbnailConfiguration:Profiles:1:Name"] = "wide",
            ["ThumbnailConfiguration:Profiles:1:Width"] = "64",
            ["ThumbnailConfiguration:Profiles:1:Height"] = "16",
        });
        // The platform is registered before the news module; the registration test expects only
        // the news implementations to resolve afterwards.
        builder.Services.AddGalrevanPlatform();
        builder.Services.AddNewsBusiness();
        builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
        // A 200 ms polling interval lets scheduled background jobs start soon after they are
        // queued.
        builder.Services.AddHangfireServer(options => options.SchedulePollingInterval = TimeSpan.FromMilliseconds(200));
        App = builder.Build();
        await App.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The app is stopped before the root is deleted, so background work is not writing into
        // folders as they are removed.
        await App.StopAsync();
        Http.Dispose();
        Directory.Delete(Root, true);
    }

    /// <summary>
    /// Resolves from the root provider and throws when the service is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Creates an application through the platform's save, so its roles are imported.</summary>
    public async Task<Guid> NewApplicationAsync()
    {
        var application = new SystemApplication { Id = Guid.NewGuid(), Code = "test", Name = "Test" };
        // Saving through ApplicationService instead of storing the entity directly runs its
        // after-save steps, which import the roles.
        await Get<ApplicationService>().SaveAsync(application, new RequestUser { UserId = Guid.NewGuid(), UserName = "admin" });
        return application.Id;
    }

    /// <summary>Adds a user with these roles and returns it as a request actor.</summary>
    public RequestUser AddUser(Guid appId, string userName, params string[] roleCodes)
    {
        var user = Get<InMemoryIdentityStore>().AddUser(appId,
            new UserModel { Id = Guid.NewGuid(), UserName = userName, FullName = "User " + userName, Email = userName + "@news.test" }, roleCodes);
        // ListRoles is a new list built from roleCodes, so roles a test adds to it later reach
        // only this actor, not the user kept in the identity store.
        return new RequestUser { UserId = user.Id, UserName = user.UserName, FullName = user.FullName, ListRoles = roleCodes.ToList() };
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 15)
    {
        // The condition is checked first, then the deadline, then 50 ms pass before the next
        // check; with the default 15 seconds that is about 300 checks before TimeoutException.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition was not met in time.");
        }
    }
}

/// <summary>
/// Lets test classes share one PlatformHost through [Collection("platform")].
/// </summary>
[CollectionDefinition("platform")]
public class PlatformCollection : ICollectionFixture<PlatformHost>
{
}

/// <summary>
/// A small HTTP server on 127.0.0.1 that records each request and answers 200 with HTML, or with a
/// file registered for the path.
/// </summary>
public sealed class LocalHttpServer : IDisposable
{
    /// <summary>
    /// ApplicationId is the X-ApplicationId header, which is null when a request does not send it.
    /// </summary>
    public record Request(string Method, string PathAndQuery, string ApplicationId, string Body);

    private readonly HttpListener _listener = new();
    public ConcurrentQueue<Request> Requests { get; } = new();
    public ConcurrentDictionary<string, (byte[] Content, string ContentType)> Files { get; } = new();
    public string BaseUrl { get; }

    public LocalHttpServer()
    {
        // Binding to port 0 and reading the assigned port picks a free port number, which the
        // HttpListener then claims once the probe has stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // Requests are served on a background task, one at a time, until Dispose closes the
        // listener.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Matches the header against the id in its default hyphenated form, so a request sent with
    /// another format is not counted.
    /// </summary>
    public IEnumerable<Request> For(Guid appId) => Requests.Where(x => x.ApplicationId == appId.ToString());

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes GetContextAsync throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream);
            var path = context.Request.Url!.PathAndQuery;
            // Each request is recorded before it is answered, so a test that saw the response can
            // also find the request in Requests.
            Requests.Enqueue(new Request(context.Request.HttpMethod, path, context.Request.Headers["X-ApplicationId"], await reader.ReadToEndAsync()));
            // Lookup uses AbsolutePath, so a query string never stops a registered file from
            // matching. Unregistered paths get an HTML page echoing the path, with the default 200
            // status.
            var (content, contentType) = Files.TryGetValue(context.Request.Url.AbsolutePath, out var file)
                ? file
                : (Encoding.UTF8.GetBytes("<html><body>" + path + "</body></html>"), "text/html");
            context.Response.ContentType = contentType;
            await context.Response.OutputStream.WriteAsync(content);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
