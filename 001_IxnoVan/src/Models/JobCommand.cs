/*
 * Pairs a status string with a command string, both kept as plain text.
 */
namespace IxnoVan.Models
{
    internal class JobCommand
    {
        public string status { get; set; }
        public string command { get; set; }
    }
}
