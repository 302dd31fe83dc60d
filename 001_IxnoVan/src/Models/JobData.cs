/*
 * Holds one job's fields as strings and flags; most of them match parameters of the Job
 * constructor, which also needs a job number and file name, while id, identifier and approved have
 * no counterpart in Job.
 */
namespace IxnoVan.Models
{
    internal class JobData
    {
        public string id { get; set; }
        public string account_id { get; set; }
        public string quantity { get; set; }
        public string identifier { get; set; }
        public string color { get; set; }
        public string artwork_file_path { get; set; }
        public string thumbnail_file_path { get; set; }
        public string pallet { get; set; }
        public bool fleece { get; set; }
        public bool neck_tag { get; set; }
        public bool sleeve_print { get; set; }
        public bool approved { get; set; }
        public string x_offset { get; set; }
        public string y_offset { get; set; }
        public string kornit_file_name { get; set; }
    }
}
