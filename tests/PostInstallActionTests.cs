/*
 * Runs PostInstallAction three times against temp/RBS/Translations under the site root: with no
 * folder no dictionary is expected, with two files each key becomes one core dictionary entry
 * holding a value per language, and a rerun updates those entries in place.
 */
using Sitecore.Configuration;
using Sitecore.IO;
using Sitecore.RenditionBuilder.Services.Installer;

using System.Collections.Specialized;
using System.IO;
using Xunit;

public class PostInstallActionTests
{
    [Fact]
    public void RunInstallsTheTranslationsAndUpdatesThemWhenRunAgain()
    {
        var folder = Path.Combine(FileUtil.MapPath("temp"), "RBS", "Translations");
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }

        new PostInstallAction().Run(null, new NameValueCollection());
        Assert.Null(Factory.GetDatabase("core").GetItem("/sitecore/system/Dictionary"));

        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "de.xml"), "<phrases language=\"de-DE\"><phrase key=\"Upload\">Hochladen</phrase><phrase key=\"Cancel\">Abbrechen</phrase></phrases>");
        File.WriteAllText(Path.Combine(folder, "en.xml"), "<phrases language=\"en\"><phrase key=\"Upload\">Upload</phrase></phrases>");
        new PostInstallAction().Run(null, new NameValueCollection());
        string Text(string key, string language) => Factory.GetDatabase("core").GetItem("/sitecore/system/Dictionary/" + key)[language];
        Assert.Equal(new[] { "Hochladen", "Upload", "Abbrechen" }, new[] { Text("Upload", "de-DE"), Text("Upload", "en"), Text("Cancel", "de-DE") });

        File.WriteAllText(Path.Combine(folder, "de.xml"), "<phrases language=\"de-DE\"><phrase key=\"Upload\">Datei hochladen</phrase></phrases>");
        new PostInstallAction().Run(null, new NameValueCollection());
        // Cancel is gone from the new de.xml yet its entry stays, so the count of 2 is Upload and
        // Cancel with no duplicate.
        Assert.Equal(2, Factory.GetDatabase("core").GetItem("/sitecore/system/Dictionary").Children.Count);
        Assert.Equal(new[] { "Datei hochladen", "Upload" }, new[] { Text("Upload", "de-DE"), Text("Upload", "en") });
    }
}
