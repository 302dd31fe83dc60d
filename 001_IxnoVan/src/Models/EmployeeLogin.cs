namespace IxnoVan.Models
{
    /// <summary>
    /// Represents an employee login response from the API
    /// </summary>
    public class EmployeeLogin
    {
        /// <summary>
        /// Gets or sets the response message from the API
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// Gets or sets the employee ID
        /// </summary>
        public int employee_id { get; set; }

        /// <summary>
        /// Gets or sets the employee name
        /// </summary>
        public string employee_name { get; set; }
    }
}
