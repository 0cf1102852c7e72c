/*
 * These tests drive the news module's image handling through the shared PlatformHost: crawling a
 * remote image into a reporter's folder tree, creating department and reporter folders, and
 * generating thumbnails for each configured profile. Remote images come from two places: a
 * NamespaceImageHost that serves a folder from a separate network namespace, and the host's
 * loopback LocalHttpServer, whose Files map is filled before each call. Each test works in a fresh
 * application id, so nodes and storage folders from other tests do not show up in its assertions.
 * Results are checked against the files written under host.Root, read back from disk.
 */
using System.Diagnostics;
using System.Net.Sockets;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.ImageThumbnailGenerator;
using GALREVAN.FileManagementService.Models;
using GALREVAN.FileManagementService.Models.NodeBases;
using GALREVAN.Framework.Images;
using GALREVAN.News.Business.Models;
using GALREVAN.News.NodeImageThumbnailProcessor;

namespace GALREVAN.News.Business.Tests;

/// <summary>
/// Joining the "platform" collection gives this class the one PlatformHost instance, and xUnit does
/// not run it in parallel with the other classes in that collection.
/// </summary>
[Collection("platform")]
public class FilesAndImagesTests(PlatformHost host)
{
    /// <summary>
    /// Renders a solid-colour PNG of the given size in memory and returns its encoded bytes, so a
    /// test can compare a stored file byte for byte with what was served.
    /// </summary>
    private static byte[] ImageBytes(int width, int height)
    {
        using var image = new Image<Rgba32>(width, height, Color.CornflowerBlue);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Runs the command through sh -c and waits for it. Standard error is redirected only so that a
    /// non-zero exit can be reported with the shell's own message in the exception.
    /// </summary>
    private static void Run(string command)
    {
        using var process = Process.Start(new ProcessStartInfo("sh", new[] { "-c", command }) { RedirectStandardError = true })!;
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException(command + ": " + process.StandardError.ReadToEnd());
    }

    /// <summary>
    /// Serves a folder at http://198.51.100.2:8080 from a network namespace joined to this one by a
    /// veth pair, so the image comes from a public-looking address that is not this machine's.
    /// </summary>
    private sealed class NamespaceImageHost : IDisposable
    {
        /// <summary>
        /// The name is "newsimg" plus the process id modulo 10000; process id 123456 gives
        /// "newsimg3456". The veth ends are this name plus "a" (this side) and "b" (inside the
        /// namespace).
        /// </summary>
        private readonly string _name = "newsimg" + Environment.ProcessId % 10000;
        private readonly Process _server;

        public NamespaceImageHost(string folder)
        {
            // The two leading deletes clear what an earlier run with the same name may have left;
            // their errors are hidden and the ";" lets the rest run anyway. Every later step is
            // joined with "&&", so the first failure stops the chain and Run throws. The process
            // must be allowed to run ip netns and ip link.
            Run($"ip netns del {_name} 2>/dev/null; ip link del {_name}a 2>/dev/null; ip netns add {_name}"
                + $" && ip link add {_name}a type veth peer name {_name}b && ip link set {_name}b netns {_name}"
                + $" && ip addr add 198.51.100.1/24 dev {_name}a && ip link set {_name}a up"
                + $" && ip netns exec {_name} ip addr add 198.51.100.2/24 dev {_name}b && ip netns exec {_name} ip link set {_name}b up");
            // The Python static file server runs inside the namespace, bound only to the
            // namespace-side address, and serves the given folder.
            _server = Process.Start("ip", new[] { "netns", "exec", _name, "python3", "-m", "http.server", "8080", "--bind", "198.51.100.2", "--directory", folder })!;
            // The constructor blocks until a TCP connect to the server succeeds, polling through
            // PlatformHost.WaitUntil, which throws TimeoutException after its default of 15
            // seconds.
            PlatformHost.WaitUntil(() =>
            {
                using var client = new TcpClient();
                try { client.Connect("198.51.100.2", 8080); return true; }
                catch (SocketException) { return false; }
            }).Wait();
        }

        /// <summary>
        /// The server is stopped before the namespace is removed. The "|| true" stops Run from
        /// throwing when the host-side link is already gone.
        /// </summary>
        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            Run($"ip netns del {_name}; ip link del {_name}a 2>/dev/null || true");
        }
    }

    [Fact]
    public async Task SaveImage_DownloadsFromPublicHostIntoTheReportersMonthFolder()
    {
        var appId = Guid.NewGuid();
        var reporter = host.AddUser(appId, "an");
        // Adding the role after AddUser changes only this request actor's role list, because
        // AddUser hands back a copy of the role codes.
        reporter.ListRoles.Add("PV_PHONG_KINHTE");
        var folder = Directory.CreateDirectory(Path.Combine(host.Root, "public-host")).FullName;
        var bytes = ImageBytes(30, 20);
        await File.WriteAllBytesAsync(Path.Combine(folder, "anh.png"), bytes);
        // With month 3 the ":00" format gives "03". The test expects this month code to sit under
        // a year folder, a reporter folder and a department folder, the department code being the
        // role without its "PV_" prefix.
        var monthCode = $"PHONG_KINHTE-an-{DateTime.Now.Year}-{DateTime.Now.Month:00}";
        // Disposed at the end of the test, which tears down the namespace and stops its server.
        using var imageHost = new NamespaceImageHost(folder);

        var file = await host.Get<IArticleCrawlImageService>().SaveImage(new CrawlImageRequestModel
        {
            ImageUrl = "http://198.51.100.2:8080/anh.png", FolderCode = monthCode, FileData = new FileUploadRequestBase()
        }, appId, reporter);

        var nodes = host.Get<INodeService>();
        var month = (await nodes.FindByCodeAsync(appId, monthCode))!;
        Assert.Equal(month.Id, file.ParentId);
        var year = Assert.Single(await nodes.ListAllAsync(appId, new NodeQueryModel { Codes = new() { $"PHONG_KINHTE-an-{DateTime.Now.Year}" } }));
        Assert.Equal(year.Id, month.ParentId);
        var user = (await nodes.FindByCodeAsync(appId, "PHONG_KINHTE-an"))!;
        Assert.Equal(user.Id, year.ParentId);
        Assert.Equal("Phòng Kinh Tế", (await nodes.FindByCodeAsync(appId, "PHONG_KINHTE"))!.Name);
        // The stored bytes must equal the served PNG even though the stored name ends in ".jpg",
        // so the test expects the download to be saved without re-encoding.
        Assert.Equal(bytes, await File.ReadAllBytesAsync(file.FileMetadataObject.FilePath));
        Assert.Matches(@"^outside_image_[0-9a-f-]{36}_\d{13}\.jpg$", Path.GetFileName(file.FileMetadataObject.FilePath));
        // The file lands directly in FileSettings:StorageFolder/appId, not in a folder per node,
        // and its public URI is FileSettings:BaseUrl/appId/fileName.
        Assert.Equal(Path.Combine(host.Root, "storage", appId.ToString()), Path.GetDirectoryName(file.FileMetadataObject.FilePath));
        Assert.Equal($"https://files.test/{appId}/{Path.GetFileName(file.FileMetadataObject.FilePath)}", file.FileMetadataObject.AbsoluteUri);
        Assert.Equal(bytes.Length, file.FileMetadataObject.FileSize);
        Assert.Equal(reporter.UserId, file.OwnerId);
    }

    [Fact]
    public async Task SaveImage_RefusesLoopbackAndNonHttpAddresses()
    {
        var appId = Guid.NewGuid();
        var reporter = host.AddUser(appId, "an");
        // The same image is served on loopback, so the first refusal is about the address and not
        // about a missing file.
        host.Http.Files["/anh.png"] = (ImageBytes(10, 10), "image/png");
        var service = host.Get<IArticleCrawlImageService>();
        CrawlImageRequestModel Request(string url) => new() { ImageUrl = url, FolderCode = "x", FileData = new FileUploadRequestBase() };

        await Assert.ThrowsAsync<HttpRequestException>(() => service.SaveImage(Request(host.Http.BaseUrl + "/anh.png"), appId, reporter));
        await Assert.ThrowsAsync<ArgumentException>(() => service.SaveImage(Request("ftp://198.51.100.2/anh.png"), appId, reporter));

        // Neither refusal may leave side effects: no node exists in the application and no storage
        // folder was created, so the URL must be checked before any folder or file work.
        Assert.Empty(await host.Get<INodeService>().ListAllAsync(appId, new NodeQueryModel()));
        Assert.False(Directory.Exists(Path.Combine(host.Root, "storage", appId.ToString())));
    }

    [Fact]
    public async Task ReportersOfOneDepartment_ShareTheDepartmentFolder()
    {
        var appId = Guid.NewGuid();
        var nodes = host.Get<INodeService>();
        foreach (var name in new[] { "an", "binh" })
        {
            var reporter = host.AddUser(appId, name);
            reporter.ListRoles.Add("PV_PHONG_VANXA");
            // Each reporter asks for a node of its own code. The test expects the department
            // folder and each reporter's folder to be created along the way, with both reporters
            // under the same department.
            await nodes.CreateNodeByCodeIfNotExist(appId, new NodeCreateIfNotExistRequestModel { Code = "new-" + name }, reporter);
        }

        var all = (await nodes.ListAllAsync(appId, new NodeQueryModel())).ToList();
        var department = Assert.Single(all, x => x.Code == "PHONG_VANXA");
        Assert.Equal(new[] { "PHONG_VANXA-an", "PHONG_VANXA-binh" }, all.Where(x => x.ParentId == department.Id).Select(x => x.Code).OrderBy(x => x));
        // The total of 7 pins the whole tree for this application, so any extra or missing folder
        // fails the test.
        Assert.Equal(7, all.Count);
        Assert.All(all, x => Assert.Equal("folder", x.Type));
    }

    [Fact]
    public async Task Thumbnails_OnePerProfileCroppedToItsSize_InsideTheOutputFolder()
    {
        // Matches ThumbnailConfiguration:OutputFolder set in PlatformHost, where the profiles are
        // small at 40×30 and wide at 64×16.
        var output = Path.Combine(host.Root, "thumbs");
        // The 200×100 source has a 2:1 shape while both profiles differ from it, so exact output
        // sizes show cropping rather than scaling with the aspect ratio kept.
        using (var photo = new Image<Rgba32>(200, 100, Color.Orange))
        using (var stream = new MemoryStream())
        {
            photo.SaveAsJpeg(stream);
            host.Http.Files["/images/2026/photo.jpg"] = (stream.ToArray(), "image/jpeg");
        }

        var fromUrl = await host.Get<INodeImageThumbnailProcessor>().GenerateThumbnailAsync(host.Http.BaseUrl + "/images/2026/photo.jpg");

        // Thumbnails follow the URL path under the output folder with "_" plus the profile name
        // before the extension, in profile order: /images/2026/photo.jpg gives
        // images/2026/photo_small.jpg then photo_wide.jpg.
        Assert.Equal(new[] { "photo_small.jpg", "photo_wide.jpg" }.Select(x => Path.Combine(output, "images", "2026", x)), fromUrl);
        Assert.Equal((40, 30), Size(fromUrl[0]));
        Assert.Equal((64, 16), Size(fromUrl[1]));
        Assert.IsType<JpegFormat>(Image.DetectFormat(fromUrl[0]));
        // Besides the thumbnails, the source image itself is expected under the mirrored path in
        // the output folder.
        Assert.True(File.Exists(Path.Combine(output, "images", "2026", "photo.jpg")));
        Assert.Empty(await host.Get<INodeImageThumbnailProcessor>().GenerateThumbnailAsync(""));
        // The chained assignment registers the same JPEG under two more paths. The test expects
        // the "user-blob" segment to be dropped from both: /user-blob/news/... maps to news/...
        // and /bnb_old_data/user-blob/... maps to bnb_old_data/....
        host.Http.Files["/user-blob/news/2026/photo.jpg"] = host.Http.Files["/bnb_old_data/user-blob/2026/photo.jpg"] = host.Http.Files["/images/2026/photo.jpg"];
        var fromBlob = await host.Get<INodeImageThumbnailProcessor>().GenerateThumbnailAsync(host.Http.BaseUrl + "/user-blob/news/2026/photo.jpg");
        var fromOldData = await host.Get<INodeImageThumbnailProcessor>().GenerateThumbnailAsync(host.Http.BaseUrl + "/bnb_old_data/user-blob/2026/photo.jpg");
        Assert.Equal(Path.Combine(output, "news", "2026", "photo_small.jpg"), fromBlob[0]);
        Assert.Equal(Path.Combine(output, "bnb_old_data", "2026", "photo_small.jpg"), fromOldData[0]);

        var gif = Path.Combine(host.Root, "anim.gif");
        using (var image = new Image<Rgba32>(50, 50, Color.Red))
            await image.SaveAsGifAsync(gif);
        // The cast reaches GenerateThumbnailsFromPathAsync, which is not on the interface; it
        // fails if the registered processor is of another type.
        var processor = (ExtendImageThumbnailProcessor)host.Get<IImageThumbnailProcessor>();

        var fromPath = await processor.GenerateThumbnailsFromPathAsync(gif, "gifs");

        // A GIF source keeps the GIF format in its thumbnail, and the second argument becomes the
        // folder under the output root.
        Assert.Equal(Path.Combine(output, "gifs", "anim_small.gif"), fromPath[0]);
        Assert.IsType<GifFormat>(Image.DetectFormat(fromPath[0]));
        // "../escaped" would resolve to host.Root/escaped, outside the output folder; the call
        // must throw InvalidOperationException before creating that directory.
        await Assert.ThrowsAsync<InvalidOperationException>(() => processor.GenerateThumbnailsFromPathAsync(gif, Path.Combine("..", "escaped")));
        Assert.False(Directory.Exists(Path.Combine(host.Root, "escaped")));
    }

    /// <summary>
    /// Image.Identify reads only the image header, so the size check does not decode the whole
    /// file.
    /// </summary>
    private static (int, int) Size(string path)
    {
        var info = Image.Identify(path);
        return (info.Width, info.Height);
    }
}
