using System.IO;

namespace IxnoVan.Models
{
    /// <summary>
    /// Represents a print job with all required printing parameters
    /// </summary>
    public class Job
    {
        /// <summary>
        /// Gets or sets the job number
        /// </summary>
        public string job_number { get; set; }

        /// <summary>
        /// Gets or sets the source image file name
        /// </summary>
        public string file_name { get; set; }

        /// <summary>
        /// Gets or sets the cleaned job name (extension removed, spaces replaced, max 60 chars)
        /// </summary>
        public string job_name { get; set; }

        /// <summary>
        /// Gets or sets the color type
        /// </summary>
        public string color { get; set; }

        /// <summary>
        /// Gets or sets the source artwork image file path
        /// </summary>
        public string artwork_file_path { get; set; }

        /// <summary>
        /// Gets or sets the thumbnail file path for preview
        /// </summary>
        public string thumbnail_file_path { get; set; }

        /// <summary>
        /// Gets or sets the pallet identifier
        /// </summary>
        public string pallet { get; set; }

        /// <summary>
        /// Gets or sets whether fleece option is selected
        /// </summary>
        public bool fleece { get; set; }

        /// <summary>
        /// Gets or sets whether neck tag option is selected
        /// </summary>
        public bool neck_tag { get; set; }

        /// <summary>
        /// Gets or sets whether sleeve print option is selected
        /// </summary>
        public bool sleeve_print { get; set; }

        /// <summary>
        /// Gets or sets the print quantity
        /// </summary>
        public string quantity { get; set; }

        /// <summary>
        /// Gets or sets the X offset for printing
        /// </summary>
        public string x_offset { get; set; }

        /// <summary>
        /// Gets or sets the Y offset for printing
        /// </summary>
        public string y_offset { get; set; }

        /// <summary>
        /// Gets or sets the Kornit-compatible file name
        /// </summary>
        public string kornit_file_name { get; set; }

        /// <summary>
        /// Gets or sets the barcode ID
        /// </summary>
        public string barcode_id { get; set; }

        /// <summary>
        /// Gets or sets the account ID
        /// </summary>
        public string account_id { get; set; }

        /// <summary>
        /// Initializes a new instance of the Job class
        /// </summary>
        public Job(
            string job_number,
            string file_name,
            string color,
            string artwork_file_path,
            string thumbnail_file_path,
            string pallet,
            bool fleece,
            bool neck_tag,
            bool sleeve_print,
            string quantity,
            string x_offset,
            string y_offset,
            string kornit_file_name,
            string barcode_id = "",
            string account_id = "")
        {
            // job_name is always derived from file_name, never taken as an argument.
            this.job_number = job_number;
            this.file_name = file_name;
            // A null file_name gives a null from GetFileNameWithoutExtension, and the Replace in
            // CleanupJobName then throws.
            this.job_name = CleanupJobName(file_name);
            this.color = color;
            this.artwork_file_path = artwork_file_path;
            this.thumbnail_file_path = thumbnail_file_path;
            this.pallet = pallet;
            this.fleece = fleece;
            this.neck_tag = neck_tag;
            this.sleeve_print = sleeve_print;
            this.quantity = quantity;
            this.x_offset = x_offset;
            this.y_offset = y_offset;
            this.kornit_file_name = kornit_file_name;
            this.barcode_id = barcode_id;
            this.account_id = account_id;
        }

        /// <summary>
        /// Cleans up a filename by removing extension, replacing spaces with underscores, 
        /// and limiting to 60 characters maximum
        /// </summary>
        /// <param name="file_name">The filename to clean up</param>
        /// <returns>Cleaned filename without extension and without spaces</returns>
        private string CleanupJobName(string file_name)
        {
            // Directory parts are dropped too, e.g. "art\My Shirt Front.png" becomes "My Shirt
            // Front".
            string jobName = Path.GetFileNameWithoutExtension(file_name);
            // Only spaces are replaced; other characters pass through unchanged.
            jobName = jobName.Replace(' ', '_');
            // Names of 60 or more characters are cut to exactly 60, so "My Shirt Front" becomes
            // "My_Shirt_Front" unchanged while a 75-character name keeps its first 60.
            jobName = jobName.Length < 60 ? jobName : jobName.Substring(0, 60);
            return jobName;
        }
    }
}
