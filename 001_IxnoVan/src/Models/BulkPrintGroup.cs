/*
 * Describes one print group: its pass, print state and location, design, an integer quantity, the
 * list of integer job ids it covers, and its artwork, thumbnail and printer file names.
 */
using System.Collections.Generic;

namespace IxnoVan.Models
{
    internal class BulkPrintGroup
    {
        public string pass { get; set; }
        public string print_state { get; set; }
        public string print_location { get; set; }
        public string design_id { get; set; }
        public int quantity { get; set; }
        public List<int> job_ids { get; set; }
        public string artwork_file_path { get; set; }
        public string thumbnail_file_path { get; set; }
        public string kornit_file_name { get; set; }
    }
}
