// Stand-in for the host CMS (it can't be had here): context, settings, log, files, accounts and the licence check,
// just enough for the service to run outside the CMS.
using Sitecore.Data;
using Sitecore.Security.Accounts;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;

namespace Sitecore
{
    public static class Context
    {
        public static User User { get; internal set; } = User.Anonymous;

        public static bool IsLoggedIn => User.IsAuthenticated;
    }

    // The licence check: no module is licensed here, so it always refuses. It stands in Sitecore, not in
    // Sitecore.SecurityModel.License, so that the service's License is not taken for System.ComponentModel.License.
    public static class License
    {
        public static bool HasModule(string name) => false;

        public static Sitecore.SecurityModel.License.CheckResult LicenseStatus(string name) => Sitecore.SecurityModel.License.CheckResult.Failed;
    }

    public static class MainUtil
    {
        public static bool IsFullPath(string path) => path != null && path.StartsWith("/");
    }

    public static class StringUtil
    {
        public static string Combine(object part1, object part2, string divider) =>
            part1.ToString().TrimEnd(divider.ToCharArray()) + divider + part2.ToString().TrimStart(divider.ToCharArray());
    }
}

namespace Sitecore.Configuration
{
    public static class Factory
    {
        private static readonly Dictionary<string, Database> Databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);

        public static Database GetDatabase(string name)
        {
            if (!Databases.TryGetValue(name, out var database))
            {
                // Any name gets a new database here, built on first request and kept for the rest
                // of the application domain, whereas Sitecore's Factory.GetDatabase throws for a
                // name not in its configuration.
                Databases[name] = database = new Database(name);
            }

            return database;
        }
    }

    // Read from the running program's config file (appSettings), with plain defaults.
    public static class Settings
    {
        public static string ItemNameValidation => Get("ItemNameValidation", @"^\w[\w\s\-]*$");

        public static int MaxItemNameLength => int.Parse(Get("MaxItemNameLength", "100"));

        internal static string Get(string name, string defaultValue) => ConfigurationManager.AppSettings[name] ?? defaultValue;

        public static class Media
        {
            public static string FileFolder => Get("Media.FileFolder", "/App_Data/MediaFiles");

            public static bool UploadAsFiles => bool.Parse(Get("Media.UploadAsFiles", "false"));

            public static long MaxSizeInDatabase => long.Parse(Get("Media.MaxSizeInDatabase", "20971520"));
        }

        public static class Runtime
        {
            public static long EffectiveMaxRequestLengthBytes => long.Parse(Get("Runtime.EffectiveMaxRequestLengthBytes", "4194304"));
        }
    }
}

namespace Sitecore.Diagnostics
{
    public static class Log
    {
        public static void Info(string message, object owner) => Write("INFO", message, null, owner);

        public static void Error(string message, object owner) => Write("ERROR", message, null, owner);

        public static void Error(string message, Exception exception, object owner) => Write("ERROR", message, exception, owner);

        private static void Write(string level, string message, Exception exception, object owner) =>
            Console.WriteLine($"{level} [{(owner as Type ?? owner.GetType()).Name}] {message}{(exception == null ? "" : " " + exception)}");
    }
}

namespace Sitecore.IO
{
    using Sitecore.Configuration;

    // Virtual paths ("/temp") lie under the site root: the setting SiteRoot, else the program's folder.
    public static class FileUtil
    {
        public static string MapPath(string path)
        {
            var root = Settings.Get("SiteRoot", AppDomain.CurrentDomain.BaseDirectory);
            return path.StartsWith(root) ? path : Path.Combine(root, path.TrimStart('/', '\\'));
        }

        public static string MakePath(string part1, string part2) => part1.TrimEnd('/', '\\') + "/" + part2.TrimStart('/', '\\');

        public static bool FolderExists(string path) => Directory.Exists(MapPath(path));

        public static void CreateFolder(string path) => Directory.CreateDirectory(MapPath(path));

        public static FileStream OpenFileStream(string path, FileMode mode, FileAccess access, FileShare share, bool createFolder, bool unused)
        {
            path = MapPath(path);
            if (createFolder)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            return new FileStream(path, mode, access, share);
        }

        public static string GetUniqueFilename(string path)
        {
            var unique = path;
            for (var i = 1; File.Exists(MapPath(unique)); i++)
            {
                unique = Path.ChangeExtension(path, null) + "_" + i + Path.GetExtension(path);
            }

            return unique;
        }

        public static string GetExtension(string path) => Path.GetExtension(path).TrimStart('.');
    }

    public static class TempFolder
    {
        public static string Folder => Settings.Get("TempFolder", "/temp");
    }
}

namespace Sitecore.Security.Accounts
{
    public class User
    {
        private static readonly Dictionary<string, User> Accounts = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        internal static readonly User Anonymous = new User(@"extranet\Anonymous", null);
        private readonly string name;
        private readonly string password;

        private User(string name, string password)
        {
            this.name = name;
            this.password = password;
        }

        public string LocalName => name.Substring(name.IndexOf('\\') + 1);

        internal bool IsAuthenticated => this != Anonymous;

        /// <summary>
        /// Creating a name that already exists silently replaces its account here, whereas
        /// Sitecore's membership refuses a duplicate user name.
        /// </summary>
        public static User Create(string userName, string password) => Accounts[userName] = new User(userName, password);

        // The account of that full name or local name, else null.
        internal static User Find(string userName) => Accounts.Values.FirstOrDefault(user =>
            user.name.Equals(userName, StringComparison.OrdinalIgnoreCase) || user.LocalName.Equals(userName, StringComparison.OrdinalIgnoreCase));

        internal bool HasPassword(string candidate) => password == candidate;
    }

    public sealed class UserSwitcher : IDisposable
    {
        private readonly User previous = Context.User;

        public UserSwitcher(User user)
        {
            Context.User = user;
        }

        public void Dispose() => Context.User = previous;
    }
}

namespace Sitecore.Security.Authentication
{
    using Sitecore.Security.Accounts;

    public static class AuthenticationManager
    {
        public static bool Login(string userName, string password)
        {
            var user = User.Find(userName);
            if (user == null || !user.HasPassword(password))
            {
                return false;
            }

            Context.User = user;
            return true;
        }
    }
}

namespace Sitecore.SecurityModel
{
    // The stand-in guards no field writes, so there is nothing for this to lift.
    public sealed class SecurityDisabler : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Sitecore.SecurityModel.License
{
    public enum CheckResult
    {
        Valid,
        Failed
    }
}

namespace Sitecore.StringExtensions
{
    // Imported by the service; nothing in it is called.
    public static class StringExtensions
    {
    }
}

namespace Sitecore.Install.Framework
{
    public interface ITaskOutput
    {
    }

    public interface IPostStep
    {
        void Run(ITaskOutput output, NameValueCollection metaData);
    }
}
