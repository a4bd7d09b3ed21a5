// Stand-in for the data classes of the generated Google Drive v3 client (Google.Apis.Drive.v3.Data; the
// client is served by no package registry here), with only the members the app reads. The service's
// Newtonsoft serializer fills them from the JSON replies through the JsonProperty names.
using System.Collections.Generic;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3.Data
{
    /// <summary>Reply of about.get.</summary>
    public class About : IDirectResponseSchema
    {
        [JsonProperty("user")]
        public virtual User User { get; set; }

        public virtual string ETag { get; set; }
    }

    public class User : IDirectResponseSchema
    {
        [JsonProperty("displayName")]
        public virtual string DisplayName { get; set; }

        [JsonProperty("emailAddress")]
        public virtual string EmailAddress { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>Reply of files.list.</summary>
    public class FileList : IDirectResponseSchema
    {
        [JsonProperty("files")]
        public virtual IList<File> Files { get; set; }

        public virtual string ETag { get; set; }
    }

    public class File : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }

        [JsonProperty("mimeType")]
        public virtual string MimeType { get; set; }

        /// <summary>Set when the file is a shortcut.</summary>
        [JsonProperty("shortcutDetails")]
        public virtual ShortcutDetailsData ShortcutDetails { get; set; }

        public virtual string ETag { get; set; }

        public class ShortcutDetailsData
        {
            /// <summary>The id of the file the shortcut points to.</summary>
            [JsonProperty("targetId")]
            public virtual string TargetId { get; set; }
        }
    }

    /// <summary>Reply of drives.list.</summary>
    public class DriveList : IDirectResponseSchema
    {
        [JsonProperty("drives")]
        public virtual IList<Drive> Drives { get; set; }

        public virtual string ETag { get; set; }
    }

    public class Drive : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }

        public virtual string ETag { get; set; }
    }
}
