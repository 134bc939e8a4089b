using Sitecore.Configuration;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.IO;
using Sitecore.RenditionBuilder.Services;
using Sitecore.Security.Accounts;
using Sitecore.Security.Authentication;

using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InDesignExportServiceTests
{
    private const string UserName = "exporter";
    private const string UploadAsFiles = "<add key=\"Media.UploadAsFiles\" value=\"true\" />";
    private readonly InDesignExportService service = new InDesignExportService();

    public InDesignExportServiceTests()
    {
        User.Create(@"sitecore\" + UserName, "secret");
        Assert.True(AuthenticationManager.Login(@"sitecore\" + UserName, "secret"));
        // Uploaded of an empty name is the upload folder itself, so deleting it means each test
        // writes its chunks into new files.
        var uploadFolder = Uploaded(string.Empty);
        if (Directory.Exists(uploadFolder))
        {
            Directory.Delete(uploadFolder, true);
        }
    }

    [Fact]
    public void GetSettingsGivesTheLimitsToTheSignedInUserOnly()
    {
        var settings = service.GetSettings(UserName);
        // With the default of 4194304 bytes the expected request limit is 4194304 * 3 / 4 =
        // 3145728.
        Assert.Equal(Settings.Runtime.EffectiveMaxRequestLengthBytes * 3 / 4, settings.MaxRequestLength);
        Assert.Equal(Settings.Media.MaxSizeInDatabase, settings.MaxFileSize);
        Assert.Equal(Settings.ItemNameValidation, settings.ItemNameValidation);
        Assert.Equal(Settings.MaxItemNameLength, settings.MaxItemNameLength);
        // Statics belong to their application domain, so a new test instance is made inside the
        // other domain for its constructor to create and sign in the user there; with file storage
        // MaxFileSize is expected to be long.MaxValue.
        WithSettings(UploadAsFiles, () => Assert.Equal(long.MaxValue, new InDesignExportServiceTests().service.GetSettings(UserName).MaxFileSize));

        var empty = service.GetSettings("someone else");
        Assert.Equal(0, empty.MaxRequestLength + empty.MaxFileSize + empty.MaxItemNameLength);
        Assert.Equal(string.Empty, empty.ItemNameValidation);
    }

    [Fact]
    public void UploadChunkAppendsAtTheCurrentPositionInsideTheUploadFolder()
    {
        Assert.Equal(3, service.UploadChunk("chunks.zip", new byte[] { 1, 2, 3 }, 0, UserName));
        // The return value is the file's length after the append: 3 bytes at offset 0 give 3, then
        // 2 more at offset 3 give 5.
        Assert.Equal(5, service.UploadChunk("chunks.zip", new byte[] { 4, 5 }, 3, UserName));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(Uploaded("chunks.zip")));

        // Offset 3 no longer matches the 5-byte file, so this chunk is refused.
        Assert.Throws<ArgumentException>(() => service.UploadChunk("chunks.zip", new byte[] { 6 }, 3, UserName));
        // A name that climbs out of the upload folder is refused, and the check below shows
        // nothing reached /temp/x.zip.
        Assert.Throws<ArgumentException>(() => service.UploadChunk("../x.zip", new byte[] { 6 }, 0, UserName));
        Assert.Throws<ArgumentException>(() => service.UploadChunk("other.zip", new byte[] { 6 }, 0, "someone else"));
        Assert.False(File.Exists(FileUtil.MapPath("/temp/x.zip")));
        Assert.False(File.Exists(Uploaded("other.zip")));
    }

    [Fact]
    public void CancelUploadRemovesTheFileAndItsNameAlikes()
    {
        service.UploadChunk("cancel.zip", new byte[] { 1 }, 0, UserName);
        service.UploadChunk("cancel.png", new byte[] { 2 }, 0, UserName);
        // Cancelling cancel.zip is expected to remove every upload that shares its name without
        // the extension, so cancel.png goes too.
        service.CancelUpload("cancel.zip", UserName);
        Assert.False(File.Exists(Uploaded("cancel.zip")));
        Assert.False(File.Exists(Uploaded("cancel.png")));
    }

    [Fact]
    public void CreateExportItemStoresANewPackageWithItsPreviewThenReplacesIt()
    {
        var data = new PackageItemData { ItemName = "brochure", DestinationPath = "/sitecore/media library", PageWidth = 595, PageHeight = 842, ResourceFolder = "links", StartPage = "cover" };
        var package = CreatePackage(data, new byte[] { 1, 1 }, new byte[] { 7, 7 });
        Assert.Equal(InDesignExportService.PackageTemplateId, package.TemplateID.ToString());
        Assert.Equal(new byte[] { 1, 1 }, Convert.FromBase64String(package["Blob"]));
        Assert.Equal(new[] { "595", "842", "links", "cover" }, new[] { package["Page Width"], package["Page Height"], package["Resource Folder"], package["Start Page"] });
        // The package's Preview image field leads to the preview item through its ID.
        var preview = ((ImageField)package.Fields["Preview"]).MediaItem;
        Assert.Equal("/sitecore/media library/brochure-preview", preview.Paths.FullPath);
        Assert.Equal(new byte[] { 7, 7 }, Convert.FromBase64String(preview["Blob"]));
        Assert.False(File.Exists(Uploaded("brochure.zip")));

        data.ReplaceExisting = true;
        data.DestinationPath = package.Paths.FullPath;
        // With ReplaceExisting the destination is the package itself; the in-memory tree gives
        // back the very same Item object, so Assert.Same shows it was reused.
        Assert.Same(package, CreatePackage(data, new byte[] { 2, 2 }, new byte[] { 8, 8 }));
        Assert.Equal(new byte[] { 2, 2 }, Convert.FromBase64String(package["Blob"]));
        // The preview object taken before the replacement now holds the new bytes, so its item was
        // reused as well.
        Assert.Equal(new byte[] { 8, 8 }, Convert.FromBase64String(preview["Blob"]));

        // a package as the destination of a new one stands for its folder
        data = new PackageItemData { ItemName = "flyer", DestinationPath = package.Paths.FullPath };
        Assert.Equal("/sitecore/media library/flyer", CreatePackage(data, new byte[] { 3 }, new byte[] { 9 }).Paths.FullPath);
    }

    [Fact]
    public void CreateExportItemKeepsAFileBasedPackageInANewFile()
    {
        // Runs in another application domain with media stored as files; the test instance made
        // there signs the user in within that domain.
        WithSettings(UploadAsFiles, () =>
        {
            var test = new InDesignExportServiceTests();
            var data = new PackageItemData { ItemName = "filed", DestinationPath = "/sitecore/media library" };
            var package = new MediaItem(test.CreatePackage(data, new byte[] { 1 }, new byte[] { 7 }));
            var first = package.FilePath;
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(FileUtil.MapPath(first)));

            data.ReplaceExisting = true;
            data.DestinationPath = "/sitecore/media library/filed";
            test.CreatePackage(data, new byte[] { 2 }, new byte[] { 8 });
            Assert.NotEqual(first, package.FilePath);
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(FileUtil.MapPath(package.FilePath)));
        });
    }

    [Fact]
    public void CreateExportItemRefusesAMissingDestinationAndReplacingANonPackage()
    {
        service.UploadChunk("stray.zip", new byte[] { 1 }, 0, UserName);
        Assert.False(service.CreateExportItem("stray.zip", "none.png", new PackageItemData { ItemName = "stray", DestinationPath = "/sitecore/media library/nowhere" }, UserName));
        service.UploadChunk("stray.zip", new byte[] { 1 }, 0, UserName);
        // ReplaceExisting with a plain media folder as destination is expected to be refused, as
        // that folder is not a package.
        Assert.False(service.CreateExportItem("stray.zip", "none.png", new PackageItemData { ItemName = "stray", DestinationPath = "/sitecore/media library", ReplaceExisting = true }, UserName));
        Assert.Null(Factory.GetDatabase("master").GetItem("/sitecore/media library/stray"));
    }

    [Fact]
    public void GetItemsGivesANodeForEachFullPathWithItsShownChildren()
    {
        var shown = CreatePackage(new PackageItemData { ItemName = "shown", DestinationPath = "/sitecore/media library" }, new byte[] { 1 }, new byte[] { 7 });
        var hidden = CreatePackage(new PackageItemData { ItemName = "hidden", DestinationPath = "/sitecore/media library" }, new byte[] { 1 }, new byte[] { 7 });
        // The ID indexer has no setter, so the field is written under the ID's string, the same
        // key the ID indexer reads.
        hidden[FieldIDs.Hidden.ToString()] = "1";

        // Pipe-separated paths: sitecore/system has no leading slash and /sitecore/nowhere leads
        // to no item, so only two nodes are expected.
        var nodes = service.GetItems("/sitecore/media library|sitecore/system|/sitecore/nowhere|/sitecore/media library/shown", 0, UserName);
        Assert.Equal(new[] { "media library", "shown" }, nodes.ConvertAll(node => node.ItemName));
        Assert.Equal("Media folder", nodes[0].TemplateName);
        Assert.Equal(Factory.GetDatabase("master").GetItem("/sitecore").ID.ToString(), nodes[0].ParentId);
        Assert.Equal("applications/16x16/folder.png", nodes[0].Icon);
        Assert.Contains(shown.ID.ToString(), nodes[0].ChildrenIds);
        Assert.DoesNotContain(hidden.ID.ToString(), nodes[0].ChildrenIds);
        Assert.DoesNotContain(((ImageField)shown.Fields["Preview"]).MediaItem.ID.ToString(), nodes[0].ChildrenIds);
        // A package node is expected to have no icon, and its ParentId is the media library node's
        // ItemId.
        Assert.Equal(new[] { shown.ID.ToString(), "/sitecore/media library/shown", nodes[0].ItemId, string.Empty }, new[] { nodes[1].ItemId, nodes[1].FullPath, nodes[1].ParentId, nodes[1].Icon });

        Assert.Null(service.GetItems("/sitecore/media library", 0, "someone else"));
    }

    /// <summary>
    /// Uploads the zip and png named after ItemName at offset 0 and asserts creation; a replacement
    /// is read back at DestinationPath, a new item under /sitecore/media library.
    /// </summary>
    private Item CreatePackage(PackageItemData data, byte[] zip, byte[] preview)
    {
        service.UploadChunk(data.ItemName + ".zip", zip, 0, UserName);
        service.UploadChunk(data.ItemName + ".png", preview, 0, UserName);
        Assert.True(service.CreateExportItem(data.ItemName + ".zip", data.ItemName + ".png", data, UserName));
        return Factory.GetDatabase("master").GetItem(data.ReplaceExisting ? data.DestinationPath : "/sitecore/media library/" + data.ItemName);
    }

    private static string Uploaded(string fileName) => FileUtil.MapPath("/temp/FileUpload/" + fileName);

    // Runs the action in a new application domain whose config file holds the given appSettings.
    private static void WithSettings(string appSettings, CrossAppDomainDelegate action)
    {
        var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.config");
        File.WriteAllText(config, "<configuration><appSettings>" + appSettings + "</appSettings></configuration>");
        var domain = AppDomain.CreateDomain("settings", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
        try
        {
            domain.DoCallBack(action);
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }
}
