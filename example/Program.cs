// The host's part, and no more: signs an account in through the stand-in, calls the web methods as the
// desk-top publishing client does, and runs the post-install step as the package installer does.
using Sitecore.Configuration;
using Sitecore.Data.Managers;
using Sitecore.IO;
using Sitecore.RenditionBuilder.Services;
using Sitecore.RenditionBuilder.Services.Installer;
using Sitecore.Security.Accounts;
using Sitecore.Security.Authentication;

using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

/// <summary>
/// Drives an export service from the command line. It creates and signs in one account, reads the
/// service's settings, uploads a package and a preview image in chunks sized by those settings,
/// creates an export item from both files, and lists the destination items. With a fourth argument
/// it also copies phrase files into the temp folder, runs the post-install action and prints every
/// core dictionary entry for each language. Every service call passes the same account name, so the
/// sign-in has to come first.
/// </summary>
public static class Program
{
    private const string UserName = "exporter";

    public static int Main(string[] args)
    {
        // The package and preview paths are required; the destination and the phrase folder are
        // optional.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: mono Example.exe package.zip preview.png [destination path] [folder of phrase files]");
            return 1;
        }

        User.Create(@"sitecore\" + UserName, "example");
        AuthenticationManager.Login(@"sitecore\" + UserName, "example");
        var service = new InDesignExportService();

        var settings = service.GetSettings(UserName);
        Console.WriteLine($"GetSettings: MaxRequestLength {settings.MaxRequestLength}, MaxFileSize {settings.MaxFileSize}, ItemNameValidation {settings.ItemNameValidation}, MaxItemNameLength {settings.MaxItemNameLength}");
        var destination = args.Length > 2 ? args[2] : "/sitecore/media library";
        // The item name comes from the package file name, so "book.zip" gives an item named "book"
        // under the destination.
        var data = new PackageItemData { ItemName = Path.GetFileNameWithoutExtension(args[0]), DestinationPath = destination, PageWidth = 595, PageHeight = 842, StartPage = "1", ResourceFolder = "Links" };
        // With "book.zip" and "shot.png", the preview is uploaded as "book-preview.png", which is
        // the same name later passed to CreateExportItem.
        var preview = data.ItemName + "-preview" + Path.GetExtension(args[1]);
        Upload(service, args[0], Path.GetFileName(args[0]), settings.MaxRequestLength);
        Upload(service, args[1], preview, settings.MaxRequestLength);
        Console.WriteLine("CreateExportItem: " + service.CreateExportItem(Path.GetFileName(args[0]), preview, data, UserName));
        // Asks for both the destination and the new item's path, joined by "|".
        foreach (var node in service.GetItems(destination + "|" + destination + "/" + data.ItemName, 0, UserName))
        {
            Console.WriteLine($"GetItems: {node.FullPath} {node.ItemId} template '{node.TemplateName}' parent {node.ParentId} icon '{node.Icon}' children [{string.Join(", ", node.ChildrenIds)}]");
        }

        if (args.Length > 3)
        {
            // Same-named files are overwritten, the copies are made before the post-install action
            // runs, and the dictionary is read only after it has run.
            var folder = Path.Combine(FileUtil.MapPath("temp"), "RBS", "Translations");
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(args[3], "*.xml"))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            }

            new PostInstallAction().Run(null, new NameValueCollection());
            var core = Factory.GetDatabase("core");
            // If the dictionary item is missing, this yields an empty array, so nothing is
            // printed.
            foreach (var entry in core.GetItem("/sitecore/system/Dictionary")?.Children.ToArray() ?? new Sitecore.Data.Items.Item[0])
            {
                Console.WriteLine($"Dictionary: {entry.Name}: " + string.Join(", ", LanguageManager.GetLanguages(core).Select(language => $"{language.Name} '{entry[language.Name]}'")));
            }
        }

        return 0;
    }

    private static void Upload(InDesignExportService service, string path, string fileName, long chunkSize)
    {
        var bytes = File.ReadAllBytes(path);
        long position = 0;
        // The service's return value sets the next offset; a negative value, or reaching the end
        // of the file, stops the loop.
        while (position >= 0 && position < bytes.Length)
        {
            // With 2500 bytes and a chunk size of 1000, the chunks are 1000, 1000 and 500 bytes,
            // provided each call returns the offset just past the stored chunk.
            var chunk = new byte[Math.Min(chunkSize, bytes.Length - position)];
            Array.Copy(bytes, position, chunk, 0, chunk.Length);
            position = service.UploadChunk(fileName, chunk, position, UserName);
        }

        Console.WriteLine($"UploadChunk: {fileName}, {position} of {bytes.Length} bytes stored");
    }
}
