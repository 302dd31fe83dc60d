/*
 * Holds one batch's fields as plain settable properties, named in snake case, with no logic of its
 * own.
 */
namespace Models
{
    public class Batch
    {
        public int id { get; set; }
        public string workflow_state { get; set; }
        public string batch_type { get; set; }
        public string print_type { get; set; }
        public bool print_by_order { get; set; }
        public string decoration_type { get; set; }
        public int jobs_count { get; set; }
    }
}
