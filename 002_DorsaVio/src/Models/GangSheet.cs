namespace Models
{
    public class GangSheet
    {
        public int order_id { get; set; }
        public int item_id { get; set; }
        /// <summary>
        /// Nullable; PrintCycleService groups sheets with no job id together.
        /// </summary>
        public int? job_id { get; set; }
        public int account_id { get; set; }
        public string purchase_order { get; set; }
        public int quantity { get; set; }
        public string filename { get; set; }
        public string url { get; set; }
        public string decoration_type { get; set; }
        public string print_type { get; set; }

        /// <summary>
        /// Which slice of a sliced multi-print group a sheet is, and how many slices the
        /// whole group was cut into.
        /// Defaults to 1/1, meaning the job is not chunked.
        /// </summary>
        public int chunk { get; set; } = 1;

        /// <summary>
        /// A head sheet with a value above 1 makes PrintCycleService.IsChunked true.
        /// </summary>
        public int chunk_count { get; set; } = 1;
    }
}
