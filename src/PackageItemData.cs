/*
 * Holds the data for one package item as a plain data contract with no logic; all eight properties
 * carry DataMember, so each is serialized.
 */
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.IO;
using Sitecore.Resources.Media;
using Sitecore.SecurityModel;

using System.Runtime.Serialization;

namespace Sitecore.RenditionBuilder.Services
{
    /// <summary>
    /// Under DataContract only members marked DataMember are serialized, so a new property added
    /// without the attribute is silently left out of the serialized data.
    /// </summary>
    [DataContract]
    public class PackageItemData
    {
        [DataMember]
        public string ItemName { get; set; }

        [DataMember]
        public string DestinationPath { get; set; }

        [DataMember]
        public int PageWidth { get; set; }

        [DataMember]
        public int PageHeight { get; set; }

        [DataMember]
        public string StartPage { get; set; }

        [DataMember]
        public string ResourceFolder { get; set; }

        [DataMember]
        public int LanguageIndex { get; set; }

        [DataMember]
        public bool ReplaceExisting { get; set; }
    }
}
