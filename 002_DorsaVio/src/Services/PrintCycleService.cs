using System.Collections.Generic;
using System.Linq;

using Models;

namespace Services
{
    /// <summary>
    /// Works out which gangs belong together as one user-facing print cycle, and
    /// therefore which gangs a Continue must clear out of the queue together.
    ///
    /// A gang sheet (one queue entry) is either complete or a chunk of a too-large
    /// gang, shared by several entries. What groups those entries into one cycle
    /// depends on what was printed: a whole order for order work / print-by-order,
    /// a whole job for job work or multi-print batches, otherwise every gang of the
    /// same chunk. Used by both the printer (what to clear on Continue) and
    /// the dashboard (how many cycles a job has), so the two always agree.
    /// </summary>
    public static class PrintCycleService
    {
        /// <summary>
        /// The queue entries that make up the user-facing cycle the head gang is part
        /// of, in queue order.
        /// </summary>
        public static List<GangSheet> CurrentCycleSheets(Queue<GangSheet> queue, string work_type, bool print_by_order, string batch_print_type)
        {
            // A null or empty queue has no head, so there is no cycle.
            if (queue == null || queue.Count == 0)
            {
                return new List<GangSheet>();
            }

            // First() on a Queue is the head, the same entry Peek would return. The queue is not
            // changed.
            var head = queue.First();

            // Order grouping is checked first, so print_by_order wins when the job rules would
            // also apply.
            if (GroupsByOrder(work_type, print_by_order))
            {
                // Matching on chunk as well keeps each slice of a sliced gang a separate cycle.
                return queue.Where(g => g.order_id == head.order_id && g.chunk == head.chunk).ToList();
            }
            if (GroupsByJob(work_type, batch_print_type))
            {
                // job_id is nullable. Sheets with no job id all compare equal and group together.
                return queue.Where(g => g.job_id == head.job_id && g.chunk == head.chunk).ToList();
            }

            return queue.Where(g => g.chunk == head.chunk).ToList();
        }

        /// <summary>
        /// The number of user-facing cycles a queue splits into: one per order/job
        /// and chunk, or one per chunk otherwise.
        /// </summary>
        public static int TotalCycles(Queue<GangSheet> queue, string work_type, bool print_by_order, string batch_print_type)
        {
            if (queue == null || queue.Count == 0)
            {
                return 0;
            }

            if (GroupsByOrder(work_type, print_by_order))
            {
                // Anonymous types compare by value, so Distinct counts pairs. Order 5 in chunks 1
                // and 2, plus order 6 in chunk 1, gives 3.
                return queue.Select(g => new { g.order_id, g.chunk }).Distinct().Count();
            }
            if (GroupsByJob(work_type, batch_print_type))
            {
                return queue.Select(g => new { g.job_id, g.chunk }).Distinct().Count();
            }

            return queue.Select(g => g.chunk).Distinct().Count();
        }

        /// <summary>
        /// The queue with every gang in the supplied cycle removed.
        /// </summary>
        public static Queue<GangSheet> WithoutCycle(Queue<GangSheet> queue, GangSheet finished, string work_type, bool print_by_order, string batch_print_type)
        {
            if (queue == null || queue.Count == 0)
            {
                // Returns the same instance, or null, rather than a copy.
                return queue;
            }

            if (GroupsByOrder(work_type, print_by_order))
            {
                // Keeps every sheet that differs in either key and preserves queue order. finished
                // must not be null.
                return new Queue<GangSheet>(queue.Where(g => g.order_id != finished.order_id || g.chunk != finished.chunk));
            }
            if (GroupsByJob(work_type, batch_print_type))
            {
                return new Queue<GangSheet>(queue.Where(g => g.job_id != finished.job_id || g.chunk != finished.chunk));
            }

            return new Queue<GangSheet>(queue.Where(g => g.chunk != finished.chunk));
        }

        /// <summary>
        /// True when the queue was actually sliced, so its gangs belong to a single
        /// logical sheet and must be printed as one piece.
        /// </summary>
        public static bool IsChunked(Queue<GangSheet> queue)
        {
            // Decided from the head alone; later entries are not checked.
            return queue != null && queue.Count > 0 && queue.First().chunk_count > 1;
        }

        private static bool GroupsByOrder(string work_type, bool print_by_order)
        {
            // An exact, case-sensitive match on the work type.
            return work_type == "order" || print_by_order;
        }

        private static bool GroupsByJob(string work_type, string batch_print_type)
        {
            return work_type == "job" || batch_print_type == "multi_print";
        }
    }
}
