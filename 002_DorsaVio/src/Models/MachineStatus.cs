/*
 * Plain data holder pairing a machine's id and name with its status text.
 */
namespace Models
{
    public class MachineStatus
    {
        public int id { get; set; }
        public string name { get; set; }
        public string status { get; set; }
    }
}
