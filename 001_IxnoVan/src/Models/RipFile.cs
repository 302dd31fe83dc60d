using System;
using System.Collections.Generic;

namespace IxnoVan.Models
{
    /// <summary>
    /// Represents a single RIP file from S3
    /// </summary>
    public class RipFile
    {
        /// <summary>
        /// The S3 object key (full path in bucket)
        /// </summary>
        [Newtonsoft.Json.JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// The filename only (without path)
        /// </summary>
        [Newtonsoft.Json.JsonProperty("filename")]
        public string Filename { get; set; }

        /// <summary>
        /// File size in bytes
        /// </summary>
        [Newtonsoft.Json.JsonProperty("size")]
        public long Size { get; set; }

        /// <summary>
        /// Last modified timestamp
        /// </summary>
        [Newtonsoft.Json.JsonProperty("last_modified")]
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Presigned download URL
        /// </summary>
        [Newtonsoft.Json.JsonProperty("presigned_url")]
        public string PresignedUrl { get; set; }
    }

    /// <summary>
    /// Response from the job RIP files API endpoint
    /// </summary>
    public class RipFilesResponse
    {
        /// <summary>
        /// The job ID
        /// </summary>
        [Newtonsoft.Json.JsonProperty("job_id")]
        public int JobId { get; set; }

        /// <summary>
        /// The print location
        /// </summary>
        [Newtonsoft.Json.JsonProperty("print_location")]
        public string PrintLocation { get; set; }

        /// <summary>
        /// List of RIP files available for download
        /// </summary>
        [Newtonsoft.Json.JsonProperty("files")]
        public List<RipFile> Files { get; set; }
    }
}
