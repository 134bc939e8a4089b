/*
 * Exposes SOAP methods through which a client uploads an export package and its preview to a
 * temporary folder in chunks, stores them as media items in the configured database, and browses
 * destination items. The client calls UploadChunk one or more times for each file, then calls
 * CreateExportItem with the two file names. CreateExportItem either creates a new media item and
 * converts it to the package template, or overwrites the blob of an existing package. It then
 * attaches or replaces the preview and writes the page fields. Every public method first passes
 * ValidateRequest, and every upload path is resolved and confined to the upload folder by
 * GetUploadedFilePath.
 */
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.StringExtensions;
using Sitecore.IO;
using Sitecore.Resources.Media;
using Sitecore.Security.Accounts;
using Sitecore.SecurityModel;
using Sitecore.SecurityModel.License;

using Sitecore.PrintStudio.Configuration;
using Sitecore.PrintStudio.PublishingEngine;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Web.Services;

namespace Sitecore.RenditionBuilder.Services
{
    /// <summary>
    /// Web service that stores InDesign export packages as media items
    /// </summary>
    [WebService(Namespace = "http://printservices.example/indesignexportservice/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class InDesignExportService : WebService
    {
        /// <summary>
        /// Template that marks an item as a package. It decides whether a destination is reused or
        /// replaced, it is applied to newly created exports, and ItemTreeNode uses it to choose
        /// which children to list.
        /// </summary>
        public const string PackageTemplateId = "{51A5C3F4-D95A-4A79-B6D7-CF7327834485}";
        /// <summary>
        /// License module names checked by ValidateLicense; either module can grant access.
        /// </summary>
        private const string SitecoreAdaptivePrint = "Sitecore.AdaptivePrint";
        private const string SitecorePrintRuntime = "Sitecore.Print.Runtime";

        /// <summary>
        /// Creates the export item.
        /// </summary>
        /// <param name="zipFileName">Name of the zip file.</param>
        /// <param name="previewFileName">Name of the preview file.</param>
        /// <param name="itemData">Item Data.</param>
        /// <param name="username">Name of the user.</param>
        /// <returns>
        /// <c>True</c> if the export item was stored otherwise <c>false</c>.
        /// </returns>
        [WebMethod]
        public bool CreateExportItem(string zipFileName, string previewFileName, PackageItemData itemData, string username)
        {
            // Stays false unless every step below completes, so validation failures, missing
            // users, early returns and caught exceptions all report false to the caller.
            bool returnVal = false;
            try
            {
                if (ValidateRequest(username))
                {
                    // If no account is resolved for the name, nothing is written and the method
                    // returns false.
                    var user = SitecoreHelper.GetApiUser(username);
                    if (user != null)
                    {
                        // Runs everything below as the resolved account, so the CanCreate and
                        // CanWrite checks and the item creation are evaluated for that user rather
                        // than the request's context user.
                        using (new UserSwitcher(user))
                        {
                            Database db = Factory.GetDatabase(WebConfigHandler.CommonSettings.Database);
                            Item destinationItem = db.GetItem(itemData.DestinationPath);

                            if (destinationItem == null)
                            {
                                Log.Error($"InDesign ExportService : Item {itemData.DestinationPath} does not exist or cannot be accessed", typeof(InDesignExportService));
                                return false;
                            }

                            Item exportItem;
                            // False creates a new package item. True overwrites the media blob of
                            // the existing package found at DestinationPath.
                            if (itemData.ReplaceExisting == false)
                            {
                                exportItem = destinationItem;

                                // if the destination item is a package then use the parent folder
                                if (destinationItem.TemplateID == ID.Parse(PackageTemplateId))
                                {
                                    exportItem = destinationItem.Parent;
                                }

                                // The create right is checked on the folder that will receive the
                                // new item, which is the parent when the destination was a
                                // package.
                                if (!exportItem.Access.CanCreate())
                                {
                                    Log.Error($"InDesign ExportService : Missing create access for item {destinationItem.Paths.FullPath}", typeof(InDesignExportService));
                                    return false;
                                }

                                var languages = LanguageManager.GetLanguages(db);
                                // LanguageIndex is a position in the database's language list, not
                                // a language code, so client and server must see the list in the
                                // same order. An index out of range throws here and is logged by
                                // the outer catch, which returns false.
                                using (new LanguageSwitcher(languages[itemData.LanguageIndex]))
                                {
                                    // The path is built from the folder's LongID, so it does not
                                    // depend on folder names. KeepExisting is always true in this
                                    // branch because the branch is only taken when ReplaceExisting
                                    // is false.
                                    var mediaCreatorOptions = new MediaCreatorOptions
                                    {
                                        Destination = exportItem.Paths.LongID + "/" + itemData.ItemName,
                                        KeepExisting = !itemData.ReplaceExisting,
                                        Database = db,
                                        IncludeExtensionInItemName = false
                                    };
                                    // The zip is read from the upload folder, so it must already
                                    // have been uploaded with UploadChunk under the same file
                                    // name.
                                    destinationItem = MediaManager.Creator.CreateFromFile(GetUploadedFilePath(zipFileName), mediaCreatorOptions);
                                    if (destinationItem == null)
                                    {
                                        Log.Error("InDesign ExportService : Create export item failed", this);
                                        return false;
                                    }

                                    Log.Info($"InDesign ExportService : Export item {destinationItem.Paths.FullPath} created", this);

                                    var template = (TemplateItem)db.GetItem(PackageTemplateId);
                                    // The media item is created with a media template and then
                                    // switched to the package template, so that later calls with
                                    // ReplaceExisting find it as a package.
                                    destinationItem.ChangeTemplate(template);
                                    Log.Info($"InDesign ExportService : Template changed for item {destinationItem.Paths.FullPath}", this);
                                }

                            }
                            else
                            {
                                // Replacement is refused for any item that is not a package, so
                                // this path cannot overwrite other media.
                                if (destinationItem.TemplateID != ID.Parse(PackageTemplateId))
                                {
                                    Log.Error($"InDesign ExportService : Export item {destinationItem.Paths.FullPath} is not a Rendition Builder Package ", typeof(InDesignExportService));
                                    return false;
                                }

                                if (!destinationItem.Access.CanWrite())
                                {
                                    Log.Error($"InDesign ExportService : Missing write access for item {destinationItem.Paths.FullPath}", typeof(InDesignExportService));
                                    return false;
                                }

                                // On failure ReplaceMediaItem has already logged the exception, so
                                // the method returns without logging again.
                                if (!ReplaceMediaItem(zipFileName, destinationItem))
                                {
                                    return false;
                                }
                            }

                            // Both branches end here with destinationItem holding the package, new
                            // or replaced. The preview is attached before the page fields are
                            // written.
                            CreatePreview(previewFileName, itemData, destinationItem);

                            FillExportItemProperties(itemData, destinationItem);
                        }

                        returnVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("InDesign ExportService : CreateExportItem failed", ex, this);
            }
            finally
            {
                // Cleanup runs on every outcome, including early returns and exceptions. A failed
                // call therefore needs both files to be uploaded again before it can be retried.
                CleanupUpload(zipFileName);
                CleanupUpload(previewFileName);
            }

            return returnVal;
        }

        /// <summary>
        /// Gets the items for the given paths.
        /// </summary>
        /// <param name="idlist">Pipe separated list of item paths.</param>
        /// <param name="languageIndex">Index of the language.</param>
        /// <param name="username">Name of the user.</param>
        /// <returns>
        /// A list of export items
        /// </returns>
        [WebMethod]
        public List<ItemTreeNode> GetItems(string idlist, int languageIndex, string username)
        {
            // Returns null when validation fails. A caller with no resolved user gets an empty
            // list instead.
            if (!ValidateRequest(username))
            {
                return null;
            }

            var items = new List<ItemTreeNode>();
            var user = SitecoreHelper.GetApiUser(username);
            if (user != null)
            {
                using (new UserSwitcher(user))
                {
                    Database db = Factory.GetDatabase(WebConfigHandler.CommonSettings.Database);
                    var languages = LanguageManager.GetLanguages(db);
                    using (new LanguageSwitcher(languages[languageIndex]))
                    {
                        // Each pipe-separated entry is looked up on its own, so
                        // "/sitecore/a|/sitecore/b" gives up to two nodes. Entries that are not
                        // full paths, or that resolve to no item, are dropped without being
                        // reported.
                        foreach (string id in idlist.Split('|'))
                        {
                            // verify that the requested node is a valid Sitecore full path
                            if (MainUtil.IsFullPath(id))
                            {
                                // The try wraps a single lookup, so an error on one path is logged
                                // and the remaining paths are still processed.
                                try
                                {
                                    Item item = db.GetItem(id);
                                    if (item != null)
                                    {
                                        items.Add(ItemTreeNode.Create(item));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("InDesign ExportService : GetItems failed", ex, this);
                                }

                            }
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Gets the export item settings.
        /// </summary>
        /// <returns>
        /// The export item settings.
        /// </returns>
        [WebMethod]
        public ExportItemSettings GetSettings(string username)
        {
            if (ValidateRequest(username))
            {
                return ExportItemSettings.CreateSettings();
            }

            // A failed validation still returns a settings object, an empty one, rather than null.
            return new ExportItemSettings();
        }

        /// <summary>
        /// Uploads the chunk.
        ///
        /// </summary>
        /// <param name="fileName">Name of the file.</param><param name="data">The data.</param><param name="currentPosition">The current position.</param><param name="username">Name of the user.</param>
        /// <returns>
        /// A long.
        /// </returns>
        [WebMethod]
        public long UploadChunk(string fileName, byte[] data, long currentPosition, string username)
        {
            // Validation failure throws instead of returning -1, so the client can tell a rejected
            // request from a failed write.
            if (!ValidateRequest(username))
            {
                throw new ArgumentException();
            }

            var uploadedFile = GetUploadedFilePath(fileName);
            var uploadedFileInfo = new FileInfo(uploadedFile);
            // Chunks are append-only. An existing file must be exactly currentPosition bytes long.
            // For example, a 4096-byte file accepts the next chunk only at 4096, and any other
            // position is rejected. When no file exists yet, the position is not checked and the
            // first chunk starts a new file.
            if (uploadedFileInfo.Exists && uploadedFileInfo.Length != currentPosition)
            {
                Log.Error("InDesign ExportService : UploadChunk file length is different from current upload position.", this);
                throw new ArgumentException("File length is different from current upload position.");
            }

            try
            {
                using (var stream = FileUtil.OpenFileStream(uploadedFile, FileMode.Append, FileAccess.Write, FileShare.Read, true, true))
                {
                    stream.Write(data, 0, data.Length);
                    // Returns the file length after the append, for example 4096 + 1024 = 5120,
                    // which the client passes as currentPosition for its next chunk. Write errors
                    // return -1 instead.
                    return stream.Length;
                }
            }
            catch (Exception ex)
            {
                Log.Error("InDesign ExportService : UploadChunk failed", ex, this);
                return -1;
            }
        }

        /// <summary>
        /// Cancels the upload.
        ///
        /// </summary>
        /// <param name="fileName">Name of the file.</param><param name="username">Name of the user.</param>
        [WebMethod]
        public void CancelUpload(string fileName, string username)
        {
            // Requests that fail validation are ignored without an error.
            if (ValidateRequest(username))
            {
                CleanupUpload(fileName);
            }
        }

        /// <summary>
        /// Creates the preview.
        /// </summary>
        /// <param name="previewFileName">Name of the preview file.</param>
        /// <param name="itemData">Package Item Data.</param>
        /// <param name="exportItem">The export item.</param>
        private static void CreatePreview(string previewFileName, PackageItemData itemData, Item exportItem)
        {
            var previewFilePath = GetUploadedFilePath(previewFileName);
            // A missing preview file is logged but does not fail the export, so a package can be
            // stored without a preview.
            if (File.Exists(previewFilePath))
            {
                var mediaItem = ((ImageField)exportItem.Fields["Preview"]).MediaItem;
                // When the Preview field points to no media item, a new one is created. Otherwise
                // the existing preview's blob is overwritten in place.
                if (mediaItem == null)
                {
                    if (exportItem.Parent.Access.CanCreate())
                    {
                        // The preview is created next to the package under the package's parent,
                        // named ItemName plus "-preview". The create right is checked on that
                        // parent, and without it no preview is created.
                        var mediaCreatorOptions = new MediaCreatorOptions
                        {
                            Destination = exportItem.Parent.Paths.LongID + "/" + itemData.ItemName + "-preview",
                            KeepExisting = !itemData.ReplaceExisting,
                            Database = exportItem.Database,
                            IncludeExtensionInItemName = false
                        };

                        var languages = LanguageManager.GetLanguages(exportItem.Database);
                        using (new LanguageSwitcher(languages[itemData.LanguageIndex]))
                        {
                            // Creation uses the same language as the package, chosen by the same
                            // LanguageIndex.
                            mediaItem = MediaManager.Creator.CreateFromFile(previewFilePath, mediaCreatorOptions);
                            if (mediaItem != null)
                            {
                                Log.Info($"InDesign ExportService : Preview item {mediaItem.Paths.FullPath} created", typeof(InDesignExportService));

                                // The Preview field is set only after the media item exists. If
                                // creation returns null, the package is left unchanged.
                                exportItem.Editing.BeginEdit();

                                ImageField previewField = (ImageField)exportItem.Fields["Preview"];
                                if (previewField != null)
                                {
                                    previewField.MediaID = mediaItem.ID;
                                }
                                exportItem.Editing.EndEdit();
                            }
                        }
                    }
                }
                else
                {
                    if (mediaItem.Access.CanWrite())
                    {
                        // The result of the replacement is not checked here, and a missing write
                        // right skips it, so either way the export continues with the old preview.
                        ReplaceMediaItem(previewFileName, mediaItem);
                    }
                }
            }
            else
            {
                Log.Error("InDesign ExportService : Preview file is missing", typeof(InDesignExportService));
            }
        }

        /// <summary>
        /// Fills the export item properties.
        /// </summary>
        /// <param name="itemData">The item data.</param>
        /// <param name="exportItem">The export item.</param>
        private static void FillExportItemProperties(PackageItemData itemData, Item exportItem)
        {
            exportItem.Editing.BeginEdit();
            // Invariant culture makes the stored text independent of the request's culture, so a
            // fractional width is written with a dot as the decimal separator.
            exportItem["Page Width"] = itemData.PageWidth.ToString(CultureInfo.InvariantCulture);
            exportItem["Page Height"] = itemData.PageHeight.ToString(CultureInfo.InvariantCulture);
            exportItem["Resource Folder"] = itemData.ResourceFolder;
            exportItem["Start Page"] = itemData.StartPage;
            exportItem.Editing.EndEdit();
        }

        /// <summary>
        /// Replaces the media item.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="item">The package item container.</param>
        /// <returns>
        ///   <c>True</c> if success otherwise <c>false</c>.
        /// </returns>
        private static bool ReplaceMediaItem(string fileName, Item item)
        {
            // The uploaded file is opened for reading and stays open until the new blob has been
            // stored. The using block disposes it on every path, including the early false return.
            using (FileStream stream = new FileStream(GetUploadedFilePath(fileName), FileMode.Open, FileAccess.Read))
            {

                try
                {
                    MediaItem mediaItem = new MediaItem(item);
                    item.Editing.BeginEdit();

                    // For file-based media, a new unique file path is generated under the media
                    // file folder, so the new content does not overwrite the file the item pointed
                    // to before.
                    if (mediaItem.FileBased)
                    {
                        string mediaItemPath = MediaManager.Creator.GetMediaStorageFolder(mediaItem.ID, fileName);
                        mediaItemPath = FileUtil.MakePath(Settings.Media.FileFolder, mediaItemPath);
                        mediaItemPath = FileUtil.GetUniqueFilename(mediaItemPath);
                        // Only the FilePath assignment runs with security disabled.
                        using (new SecurityDisabler())
                        {
                            mediaItem.FilePath = mediaItemPath;
                        }
                    }

                    Media media = MediaManager.GetMedia(item);
                    // The extension is taken from the uploaded file name, so a replacement may
                    // change the stored extension.
                    media.SetStream(stream, FileUtil.GetExtension(fileName));

                    item.Editing.EndEdit();
                }
                catch (Exception ex)
                {
                    Log.Error("ReplaceMediaItem failed", ex, typeof(InDesignExportService));
                    return false;
                }
                
                stream.Close();
                stream.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Cleanups the upload.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        private static void CleanupUpload(string fileName)
        {
            try
            {
                // An empty name maps to the upload folder itself. The wildcard gathers candidates
                // by prefix, and the check below keeps only exact base-name matches.
                var files = Directory.EnumerateFiles(GetUploadedFilePath(string.Empty), Path.GetFileNameWithoutExtension(fileName) + "*");

                foreach (var file in files)
                {
                    // Cleaning "pkg.zip" deletes "pkg.zip" and "pkg.jpg" but not "pkg2.zip",
                    // because the names without extension are compared case-insensitively. Errors,
                    // including a rejected path, are logged and never thrown.
                    if (File.Exists(file) && Path.GetFileNameWithoutExtension(file).Equals(Path.GetFileNameWithoutExtension(fileName), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("InDesign ExportService : Cleanup upload failed", ex, typeof(InDesignExportService));
            }
        }

        /// <summary>
        /// Validates the request.
        /// </summary>
        /// <param name="username">Name of the user.</param>
        /// <returns>
        /// <c>True</c> if the validation was successfull otherwise <c>false</c>
        /// </returns>
        private static bool ValidateRequest(string username)
        {
            // A logged-in context user whose local name matches the given user name, ignoring
            // case, passes without a license check.
            if (Sitecore.Context.IsLoggedIn && Sitecore.Context.User.LocalName.Equals(username, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Any other request passes only if the license check succeeds. The user name is not
            // compared in this case.
            var result = ValidateLicense();
            if (!result)
            {
                Log.Error("InDesign ExportService : Invalid license", typeof(InDesignExportService));
            }

            return result;
        }

        /// <summary>
        /// Validates the license.
        /// </summary>
        /// <returns>
        /// <c>True</c> if the validation was successfull otherwise <c>false</c>
        /// </returns>
        private static bool ValidateLicense()
        {
            // The status stays Failed unless a module is present. When both modules are present,
            // the second one's status decides the result.
            CheckResult licenseStatus = CheckResult.Failed;

            if (License.HasModule(SitecoreAdaptivePrint))
            {
                licenseStatus = License.LicenseStatus(SitecoreAdaptivePrint);
            }
            if (License.HasModule(SitecorePrintRuntime))
            {
                licenseStatus = License.LicenseStatus(SitecorePrintRuntime);
            }

            return licenseStatus == CheckResult.Valid;
        }

        /// <summary>
        /// Gets the uploaded file path.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// The uploaded file path.
        /// </returns>
        private static string GetUploadedFilePath(string fileName)
        {
            // The upload folder is created on first use, so callers never have to create it
            // themselves.
            var tempFolder = FileUtil.MapPath(FileUtil.MakePath(TempFolder.Folder, "FileUpload"));
            if (!FileUtil.FolderExists(tempFolder))
            {
                FileUtil.CreateFolder(tempFolder);
            }

            var uploadedFile = FileUtil.MapPath(FileUtil.MakePath(tempFolder, fileName));

            // The folder path is normalised and its trailing separators are removed, so the prefix
            // test below compares like with like.
            var folderPath = Path.GetFullPath(tempFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(uploadedFile);
            // A resolved path must be the folder itself or lie inside it. The folder itself covers
            // the empty name that CleanupUpload passes. A name such as "..\x.zip" resolves outside
            // the folder and throws ArgumentException. Every public method that touches upload
            // files gets that exception or logs it.
            if (!fullPath.Equals(folderPath, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(folderPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("InDesign ExportService : Uploaded file path is outside of the upload folder.", typeof(InDesignExportService));
                throw new ArgumentException("Invalid file name.", nameof(fileName));
            }

            return uploadedFile;
        }
    }
}
