/*
 * Carries a serializable snapshot of a content item for the client's destination tree. Create
 * copies the item's identity, names and path, plus the IDs of only those children the tree should
 * show. Those children are visible folder-like items or packages, so the client can expand a node
 * by requesting those IDs' items through GetItems.
 */
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.IO;

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Sitecore.RenditionBuilder.Services
{
    [DataContract]
    public class ItemTreeNode
    {
        [DataMember]
        public string ItemId { get; set; }

        [DataMember]
        public string ItemName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string TemplateName { get; set; }

        [DataMember]
        public string FullPath { get; set; }

        [DataMember]
        public string ParentId { get; set; }

        [DataMember]
        public string[] ChildrenIds { get; set; }

        [DataMember]
        public string Icon { get; set; }

        public static ItemTreeNode Create(Item item)
        {
            // ParentId and ChildrenIds let the client rebuild the hierarchy one level at a time,
            // without receiving whole subtrees.
            ItemTreeNode node = new ItemTreeNode
            {
                ItemId = item.ID.ToString(),
                ItemName = item.Name,
                DisplayName = item.DisplayName,
                TemplateName = item.TemplateName,
                FullPath = item.Paths.FullPath,
                ParentId = item.Parent.ID.ToString(),
                ChildrenIds = FormatChildrenIds(item),
                Icon = FormatIconString(item)
            };
            return node;

        }

        private static string FormatIconString(Item currentItem)
        {
            string iconStr = string.Empty;
            // The icon is chosen from the template name alone. Any name containing "folder" in any
            // case, such as "Media folder", gets the folder icon, and all other items get an empty
            // string.
            if (currentItem.Template.Name.ToLower().Contains("folder"))
            {
                iconStr = "applications/16x16/folder.png";
            }
            return iconStr;
        }

        private static string[] FormatChildrenIds(Item currentItem)
        {
            List<string> childrenIds = new List<string>();
            foreach (Item i in currentItem.Children)
            {
                // A child is listed if its template name contains "folder" in any case or it uses
                // the package template, so other media and content items never appear in the tree.
                if  (i.TemplateName.ToLower().Contains("folder") || i.TemplateID == ID.Parse(InDesignExportService.PackageTemplateId))
                {
                    // Children whose Hidden field is "1" are left out, so they cannot be navigated
                    // to from the tree.
                    if (i[FieldIDs.Hidden] != "1")
                    {
                        childrenIds.Add(i.ID.ToString());
                    }
                }
            }
            return childrenIds.ToArray();
        }
    }
}
