// Replacement for the print module (it can't be had here), written from its callers: its settings,
// the API user look-up and the installer's translation import do the real work.
using Sitecore.Configuration;
using Sitecore.Diagnostics;
using Sitecore.Security.Accounts;

using System.IO;
using System.Xml.Linq;

namespace Sitecore.PrintStudio.Configuration
{
    public static class WebConfigHandler
    {
        public static class CommonSettings
        {
            public static string Database => Settings.Get("PrintStudio.Database", "master");
        }
    }
}

namespace Sitecore.PrintStudio.PublishingEngine
{
    public static class SitecoreHelper
    {
        public static User GetApiUser(string username) => User.Find(username);
    }
}

namespace Sitecore.PrintStudio.Configuration.Installer
{
    public static class InstallUtils
    {
        // Each phrase of each *.xml file, <phrases language="de-DE"><phrase key="Upload">Hochladen</phrase></phrases>,
        // becomes or updates /sitecore/system/Dictionary/{key} in core, in the field named after the language.
        public static void InstallTranslations(string folder)
        {
            folder = folder.Replace('\\', Path.DirectorySeparatorChar);
            if (!Directory.Exists(folder))
            {
                Log.Info($"No translations in {folder}", typeof(InstallUtils));
                return;
            }

            var system = Factory.GetDatabase("core").GetItem("/sitecore/system");
            var dictionary = system.GetChild("Dictionary") ?? system.Add("Dictionary", "Dictionary folder");
            foreach (var file in Directory.GetFiles(folder, "*.xml"))
            {
                var phrases = XDocument.Load(file).Root;
                foreach (var phrase in phrases.Elements("phrase"))
                {
                    var key = (string)phrase.Attribute("key");
                    var entry = dictionary.GetChild(key) ?? dictionary.Add(key, "Dictionary entry");
                    entry[(string)phrases.Attribute("language")] = phrase.Value;
                }

                Log.Info($"Translations installed from {file}", typeof(InstallUtils));
            }
        }
    }
}
