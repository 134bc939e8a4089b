namespace Sitecore.RenditionBuilder.Services
{
    /// <summary>
    /// Export item settings
    /// </summary>
    /// <seealso cref="Object" />
    public class ExportItemSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExportItemSettings" /> class.
        /// </summary>
        public ExportItemSettings()
        {
            // These defaults are what GetSettings returns when the request fails validation.
            // MaxItemNameLength is not set here, so it stays 0.
            MaxRequestLength = 0;
            MaxFileSize = 0;
            ItemNameValidation = string.Empty;
        }

        /// <summary>
        /// Gets or sets the maximum length of the HTTP request.
        /// </summary>
        /// <value>
        /// The maximum length of the HTTP request.
        /// </value>
        public long MaxRequestLength { get; set; }

        /// <summary>
        /// Gets or sets the maximum size of the file.
        /// </summary>
        /// <value>
        /// The maximum size of the file.
        /// </value>
        public long MaxFileSize { get; set; }

        /// <summary>
        /// Gets or sets the item name regexp.
        /// </summary>
        /// <value>
        /// The item name validation regexp.
        /// </value>
        public string ItemNameValidation { get; set; }

        /// <summary>
        /// Gets or sets the maximum length of the item name.
        /// </summary>
        /// <value>
        /// The maximum length of the item name.
        /// </value>
        public int MaxItemNameLength { get; set; }

        /// <summary>
        /// Creates the export item settings object.
        /// </summary>
        /// <returns>Populated export item settings object</returns>
        public static ExportItemSettings CreateSettings()
        {
            // These values come from the running instance's configuration on every call. Nothing
            // is cached, so configuration changes show on the next request.
            var settings = new ExportItemSettings
            {
                MaxRequestLength = (long)(Configuration.Settings.Runtime.EffectiveMaxRequestLengthBytes * 0.75),
                MaxFileSize = Configuration.Settings.Media.UploadAsFiles ? long.MaxValue : Configuration.Settings.Media.MaxSizeInDatabase,
                ItemNameValidation = Configuration.Settings.ItemNameValidation,
                MaxItemNameLength = Configuration.Settings.MaxItemNameLength
            };
            return settings;
        }
    }
}
