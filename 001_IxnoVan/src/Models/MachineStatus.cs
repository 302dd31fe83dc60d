namespace IxnoVan.Models
{
    /// <summary>
    /// Represents a printing machine status
    /// </summary>
    public class MachineStatus
    {
        /// <summary>
        /// Gets or sets the unique identifier for the machine
        /// </summary>
        public int id { get; set; }

        /// <summary>
        /// Gets or sets the descriptive name of the machine
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Gets or sets the current operational status of the machine
        /// </summary>
        public string status { get; set; }
    }
}
