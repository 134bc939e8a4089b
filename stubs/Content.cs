// Stand-in for the host CMS (it can't be had here): an in-memory content tree per database, its fields,
// languages and media, with no versions, workflow or rights beyond "an authenticated user may".
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.IO;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Sitecore.Data
{
    public class ID
    {
        private readonly Guid guid;

        private ID(Guid guid)
        {
            this.guid = guid;
        }

        public static ID Parse(string value) => new ID(Guid.Parse(value));

        internal static ID NewID() => new ID(Guid.NewGuid());

        public static bool operator ==(ID left, ID right) => Equals(left, right);

        public static bool operator !=(ID left, ID right) => !Equals(left, right);

        public override bool Equals(object obj) => obj is ID other && other.guid == guid;

        public override int GetHashCode() => guid.GetHashCode();

        public override string ToString() => guid.ToString("B").ToUpperInvariant();
    }

    // Holds the host's own items, then those of the program's Items/{name}.xml, if there is one.
    public class Database
    {
        private static readonly Dictionary<string, ID> TemplateIds = new Dictionary<string, ID>(StringComparer.OrdinalIgnoreCase);
        private readonly Item root;

        internal Database(string name)
        {
            root = new Item(this, null, "sitecore", "Root", ID.NewID());
            root.Add("media library", "Media folder");
            var languages = root.Add("system", "Folder").Add("Languages", "Folder");
            languages.Add("en", "Language");
            languages.Add("de-DE", "Language");
            root.Add("templates", "Folder");

            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Items", name + ".xml");
            foreach (var item in File.Exists(file) ? XDocument.Load(file).Root.Elements("item") : Enumerable.Empty<XElement>())
            {
                GetItem((string)item.Attribute("parent")).Add((string)item.Attribute("name"), (string)item.Attribute("template"), ID.Parse((string)item.Attribute("id")));
            }
        }

        // By a full path, an {ID}, or a path whose segments are names or IDs.
        public Item GetItem(string path)
        {
            if (path.StartsWith("{"))
            {
                return root.Descendants().FirstOrDefault(item => item.ID.ToString().Equals(path, StringComparison.OrdinalIgnoreCase));
            }

            Item found = null;
            IEnumerable<Item> level = new[] { root };
            foreach (var segment in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                found = level.FirstOrDefault(item => item.Name.Equals(segment, StringComparison.OrdinalIgnoreCase) || item.ID.ToString().Equals(segment, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    return null;
                }

                level = found.Children;
            }

            return found;
        }

        internal static ID TemplateId(string templateName)
        {
            if (!TemplateIds.TryGetValue(templateName, out var id))
            {
                TemplateIds[templateName] = id = ID.NewID();
            }

            return id;
        }
    }
}

namespace Sitecore.Data.Items
{
    using Sitecore.Data.Fields;

    public class Item
    {
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal Item(Database database, Item parent, string name, string templateName, ID id)
        {
            Database = database;
            Parent = parent;
            Name = name;
            ID = id;
            TemplateName = templateName;
            TemplateID = Database.TemplateId(templateName);
            parent?.Children.Add(this);
        }

        public ID ID { get; }

        public string Name { get; }

        /// <summary>
        /// Sitecore gives the value of the item's display name field when one is set and the name
        /// otherwise; this stub always gives the name.
        /// </summary>
        public string DisplayName => Name;

        public Database Database { get; }

        public Item Parent { get; }

        public List<Item> Children { get; } = new List<Item>();

        public string TemplateName { get; private set; }

        public ID TemplateID { get; private set; }

        public TemplateItem Template => new TemplateItem(TemplateID, TemplateName);

        public ItemPaths Paths => new ItemPaths(this);

        public ItemAccess Access { get; } = new ItemAccess();

        public ItemEditing Editing { get; } = new ItemEditing();

        public FieldCollection Fields => new FieldCollection(this);

        public string this[string fieldName]
        {
            get => fields.TryGetValue(fieldName, out var value) ? value : string.Empty;
            set => fields[fieldName] = value;
        }

        public string this[ID fieldId] => this[fieldId.ToString()];

        public void ChangeTemplate(TemplateItem template)
        {
            TemplateID = template.ID;
            TemplateName = template.Name;
        }

        internal Item Add(string name, string templateName, ID id = null) => new Item(Database, this, name, templateName, id ?? ID.NewID());

        internal Item GetChild(string name) => Children.FirstOrDefault(child => child.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        internal IEnumerable<Item> Descendants() => new[] { this }.Concat(Children.SelectMany(child => child.Descendants()));
    }

    public class ItemPaths
    {
        private readonly Item item;

        internal ItemPaths(Item item)
        {
            this.item = item;
        }

        public string FullPath => item.Parent?.Paths.FullPath + "/" + item.Name;

        public string LongID => item.Parent?.Paths.LongID + "/" + item.ID;
    }

    public class ItemAccess
    {
        public bool CanCreate() => Context.IsLoggedIn;

        public bool CanWrite() => Context.IsLoggedIn;
    }

    // The stand-in's fields take values at any time; editing marks nothing.
    public class ItemEditing
    {
        public void BeginEdit()
        {
        }

        public void EndEdit()
        {
        }
    }

    public class TemplateItem
    {
        internal TemplateItem(ID id, string name)
        {
            ID = id;
            Name = name;
        }

        public ID ID { get; }

        public string Name { get; }

        public static explicit operator TemplateItem(Item item) => item == null ? null : new TemplateItem(item.ID, item.Name);
    }

    // A media item keeps its bytes in the field Blob, or, when file based, in the file that File Path names.
    public class MediaItem
    {
        private readonly Item item;

        public MediaItem(Item item)
        {
            this.item = item;
        }

        public ID ID => item.ID;

        public bool FileBased => !string.IsNullOrEmpty(FilePath);

        public string FilePath
        {
            get => item["File Path"];
            set => item["File Path"] = value;
        }
    }
}

namespace Sitecore.Data.Fields
{
    public static class FieldIDs
    {
        public static readonly ID Hidden = ID.Parse("{0F9D1C62-5B6E-4C3A-9D71-2A84E6B3C58F}");
    }

    public class FieldCollection
    {
        private readonly Item item;

        internal FieldCollection(Item item)
        {
            this.item = item;
        }

        /// <summary>
        /// A name that is not a field of the item's template still gives a Field here, with an
        /// empty value until set, where Sitecore gives null.
        /// </summary>
        public Field this[string name] => new Field(item, name);
    }

    public class Field
    {
        internal Field(Item item, string name)
        {
            Item = item;
            Name = name;
        }

        internal Item Item { get; }

        internal string Name { get; }

        internal string Value
        {
            get => Item[Name];
            set => Item[Name] = value;
        }
    }

    // Keeps the referenced media item's ID as the field's value.
    public class ImageField
    {
        private readonly Field field;

        private ImageField(Field field)
        {
            this.field = field;
        }

        public Item MediaItem => field.Value == string.Empty ? null : field.Item.Database.GetItem(field.Value);

        public ID MediaID
        {
            // Sitecore keeps an image field as an image element whose mediaid attribute holds the
            // ID; this stub stores the bare ID string, which MediaItem hands to GetItem.
            set => field.Value = value.ToString();
        }

        public static explicit operator ImageField(Field field) => field == null ? null : new ImageField(field);
    }
}

namespace Sitecore.Globalization
{
    public class Language
    {
        internal Language(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    // The stand-in's fields have no language versions, so there is nothing to switch.
    public sealed class LanguageSwitcher : IDisposable
    {
        public LanguageSwitcher(Language language)
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Sitecore.Data.Managers
{
    public static class LanguageManager
    {
        public static List<Language> GetLanguages(Database database) =>
            database.GetItem("/sitecore/system/Languages").Children.Select(item => new Language(item.Name)).ToList();
    }
}

namespace Sitecore.Resources.Media
{
    public class MediaCreatorOptions
    {
        public string Destination { get; set; }

        public bool KeepExisting { get; set; }

        public Database Database { get; set; }

        public bool IncludeExtensionInItemName { get; set; }
    }

    public class MediaCreator
    {
        // Destination is the parent's path and the new item's name; without KeepExisting an item of that name is reused.
        public Item CreateFromFile(string filePath, MediaCreatorOptions options)
        {
            var slash = options.Destination.LastIndexOf('/');
            var parent = options.Database.GetItem(options.Destination.Substring(0, slash));
            if (parent == null)
            {
                return null;
            }

            var name = options.Destination.Substring(slash + 1) + (options.IncludeExtensionInItemName ? "_" + FileUtil.GetExtension(filePath) : string.Empty);
            var item = (options.KeepExisting ? null : parent.GetChild(name)) ?? parent.Add(name, "File");
            if (Settings.Media.UploadAsFiles)
            {
                new MediaItem(item).FilePath = FileUtil.GetUniqueFilename(FileUtil.MakePath(Settings.Media.FileFolder, GetMediaStorageFolder(item.ID, filePath)));
            }

            using (var stream = File.OpenRead(filePath))
            {
                MediaManager.GetMedia(item).SetStream(stream, FileUtil.GetExtension(filePath));
            }

            return item;
        }

        public string GetMediaStorageFolder(ID itemID, string fileName) => FileUtil.MakePath(itemID.ToString(), Path.GetFileName(fileName));
    }

    public class Media
    {
        private readonly Item item;

        internal Media(Item item)
        {
            this.item = item;
        }

        public void SetStream(Stream stream, string extension)
        {
            var mediaItem = new MediaItem(item);
            if (mediaItem.FileBased)
            {
                using (var file = FileUtil.OpenFileStream(mediaItem.FilePath, FileMode.Create, FileAccess.Write, FileShare.None, true, false))
                {
                    stream.CopyTo(file);
                }
            }
            else
            {
                var data = new MemoryStream();
                stream.CopyTo(data);
                // Sitecore's Blob field holds a reference to stored blob data; this stub puts the
                // bytes themselves there as Base64, so callers decode the field to compare
                // contents.
                item["Blob"] = Convert.ToBase64String(data.ToArray());
            }

            item["Extension"] = extension;
        }
    }

    public static class MediaManager
    {
        public static MediaCreator Creator { get; } = new MediaCreator();

        public static Media GetMedia(Item item) => new Media(item);
    }
}
