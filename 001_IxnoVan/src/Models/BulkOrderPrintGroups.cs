/*
 * Holds one order's stock label id and order id together with the list of print groups for that
 * order.
 */
using System.Collections.Generic;

namespace IxnoVan.Models
{
    internal class BulkOrderPrintGroups
    {
        public string order_stock_label_id { get; set; }
        public string order_id { get; set; }
        public List<BulkPrintGroup> print_groups { get; set; }
    }
}
