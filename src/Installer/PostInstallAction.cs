/*
 * Runs after the package is installed: it resolves the temp folder to a physical path, builds the
 * RBS\Translations folder under it, and hands that path to InstallUtils.InstallTranslations
 * between begin and end log entries.
 */
using Sitecore.Diagnostics;
using Sitecore.Install.Framework;
using Sitecore.IO;

using Sitecore.PrintStudio.Configuration.Installer;

using System.Collections.Specialized;

namespace Sitecore.RenditionBuilder.Services.Installer
{
    public class PostInstallAction : IPostStep
    {
        public void Run(ITaskOutput output, NameValueCollection metaData)
        {
            Log.Info("BEGIN :: Rendition Builder Package", this);

            string tempFilesFolder = FileUtil.MapPath("temp");
            string path = StringUtil.Combine(tempFilesFolder, @"RBS\Translations", "\\");
            InstallUtils.InstallTranslations(path);

            Log.Info("END :: Rendition Builder Package", this);
        }
    }
}
