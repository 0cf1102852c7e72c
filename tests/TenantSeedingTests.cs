/*
 * Tests that creating an application seeds its roles and rights, that saving an existing
 * application seeds nothing more, that a dated roles file in the export folder replaces the seeded
 * roles, and that right generation makes one right per displayed enum member. Each test reads
 * results back through the role service and the in-memory identity store, whose Rights are keyed
 * by (ApplicationId, code), so every query is scoped to the test's own application id.
 */
using GALREVAN.ApplicationMng.Business;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Identity.Business;
using GALREVAN.News.Business.Rights;

namespace GALREVAN.News.Business.Tests;

/// <summary>
/// The xUnit collection shares one PlatformHost across test classes and runs them one at a time, so
/// stored state persists between tests and must be filtered by application id.
/// </summary>
[Collection("platform")]
public class TenantSeedingTests(PlatformHost host)
{
    [Fact]
    public async Task NewApplication_ImportsBundledRolesAndRights()
    {
        var appId = await host.NewApplicationAsync();

        var roles = (await host.Get<IRoleService>().ListAllAsync(appId)).ToList();
        Assert.Equal(13, roles.Count);
        var reporter = roles.Single(x => x.Code == "PV_PHONG_VANXA");
        // The role import keeps the hierarchy, so the reporter role's ParentId resolves to a role
        // seeded in the same application.
        Assert.Equal("TPPV_PHONG_VANXA", roles.Single(x => x.Id == reporter.ParentId).Code);
        Assert.Contains(host.Get<InMemoryIdentityStore>().Rights.Keys, x => x == (appId, "AC006"));
    }

    [Fact]
    public async Task ApplicationUpdate_ImportsNothing()
    {
        var appId = await host.NewApplicationAsync();
        // Captured before the save so the later count isolates anything the update itself adds.
        var rightCount = host.Get<InMemoryIdentityStore>().Rights.Keys.Count(x => x.ApplicationId == appId);

        // Reusing the existing Id makes this save an update of the application rather than a
        // creation.
        await host.Get<ApplicationService>().SaveAsync(new SystemApplication { Id = appId, Code = "renamed" }, new());

        Assert.Equal(13, (await host.Get<IRoleService>().ListAllAsync(appId)).Count());
        Assert.Equal(rightCount, host.Get<InMemoryIdentityStore>().Rights.Keys.Count(x => x.ApplicationId == appId));
    }

    [Fact]
    public async Task DatedExportFile_TakesPrecedenceOverBundledFile()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "wwwroot", "exports", PlatformHost.BundledApplicationId);
        Directory.CreateDirectory(folder);
        // The name carries the current local date as yyyyMMdd, so the file matches the name for
        // today.
        var file = Path.Combine(folder, "roles_" + DateTime.Now.ToString("yyyyMMdd") + ".json");
        await File.WriteAllTextAsync(file, """[ { "Code": "EXPORTED_ROLE", "Name": "Exported" } ]""");
        try
        {
            var appId = await host.NewApplicationAsync();

            // A single role proves the dated file replaces the seeded roles rather than merging
            // with them.
            Assert.Equal("EXPORTED_ROLE", Assert.Single(await host.Get<IRoleService>().ListAllAsync(appId)).Code);
        }
        finally
        {
            // Deleted in finally so applications created by later tests get the seeded roles
            // again.
            File.Delete(file);
        }
    }

    [Fact]
    public async Task GenerateRight_SavesOneRightPerDisplayMemberWithHexCode()
    {
        // A fresh Guid is used without creating an application, so no seeded rights exist for it
        // and the count covers only generated rights.
        var appId = Guid.NewGuid();

        await host.Get<INewspaperRightService>().GenerateRight(appId);

        var rights = host.Get<InMemoryIdentityStore>().Rights.Where(x => x.Key.ApplicationId == appId).Select(x => x.Value).ToList();
        var confirm = Assert.Single(rights, x => x.Code == "FD010");
        Assert.Equal("RoyaltyFund_ConfirmStatisticByAuthor", confirm.Name);
        Assert.Equal("RoyaltyFund", confirm.GroupCode);
        // 13 enums: 46 members of the module's enums and 10 of the platform's, each with a Display attribute.
        Assert.Equal(56, rights.Count);
    }
}
