/*
 * Fetches print jobs and bulk-order print groups from a REST API by barcode. Both requests use the
 * configured endpoint, a token Authorization header and a dev_mode parameter. FetchJob calls
 * GetJobData and turns the returned JobData into a Models.Job. Any status other than 200 gives
 * null, and FetchBulkOrderPrintGroups also sets an error message through its out parameter.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Linq;
using System.Net;
using System.Reflection;

namespace IxnoVan
{
    class JobLoader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Processes the JSON response from the API, returning a Job object to the client.
        /// </summary>
        public Models.Job FetchJob(string barcode)
        {
            var job_data = GetJobData(barcode);
            if (job_data != null)
            {
                log.DebugFormat("Received job_data from GetJobData: {0} {1}", job_data.id, job_data.artwork_file_path);
                // If the extension carries a query string, only the part before '?' is kept. For
                // example, ".png?v=2" becomes ".png".
                var artwork_file_extension = System.IO.Path.GetExtension(job_data.artwork_file_path).Split('?')[0];
                // The local file name is the job identifier plus the artwork extension. For
                // example, identifier "A1" and ".png" give "A1.png".
                var filename = string.Format("{0}{1}", job_data.identifier, artwork_file_extension);
                log.DebugFormat("Filename value is: {0}", filename);

                Models.Job job = new Models.Job(job_data.id, filename, job_data.color, job_data.artwork_file_path, job_data.thumbnail_file_path, job_data.pallet, job_data.fleece, job_data.neck_tag, job_data.sleeve_print, "1", job_data.x_offset, job_data.y_offset, job_data.kornit_file_name, "", job_data.account_id);
                log.DebugFormat("Creating new job from API: {0} {1} {2} {3}", job_data.id, filename, job_data.artwork_file_path, job_data.thumbnail_file_path);
                return job;
            }
            else
            {
                log.Debug("Job data was null, cannot load job.");
            }
            // Callers must check for null, which means the API gave no usable job data.
            return null;
        }

        public Models.BulkOrderPrintGroups FetchBulkOrderPrintGroups(string barcode, out string error_message)
        {
            log.InfoFormat("Fetching bulk order print groups: {0}", barcode);
            var api_resource_path = string.Format("print_jobs/{0}/bulk_order_print_groups", barcode);
            var client = new RestClient(Services.ConfigurationService.ApiEndpoint);
            var request = new RestRequest(api_resource_path, Method.GET);
            request.AddHeader("Authorization", string.Format("Token token={0}", Services.ConfigurationService.MachineToken));
            // On a GET, RestSharp sends this parameter in the query string.
            request.AddParameter("dev_mode", Services.ConfigurationService.DevMode);

            IRestResponse response = client.Execute(request);
            var status_code = ReturnNumericStatusCode(response.StatusCode);
            log.DebugFormat("Bulk order print groups response: {0} {1}", response.StatusCode, response.Content);
            // Only exactly 200 is taken as success. Any other code, including other 2xx codes,
            // goes to the failure path below.
            if (status_code == 200) // 200 is success, as are these : 201, 202, 203, 204, 205, 206
            {
                error_message = null;
                return JsonConvert.DeserializeObject<Models.BulkOrderPrintGroups>(response.Content);
            }
            // Attempt to parse out the reason for failure
            try {
                // The reason is read from a top-level "message" field. If the JSON has no such
                // field, the result is null.
                error_message = (string)JObject.Parse(response.Content)["message"];
            }
            catch (Newtonsoft.Json.JsonException) {
                // A body that is not a JSON object throws a JsonException, which is caught here so
                // the default message can be used instead.
                error_message = null;
            }
            // Set some default if we don't have an error message already
            error_message = error_message ?? string.Format("Order stock label {0} could not be loaded from Ralratia.", barcode);
            // On this path error_message is never null, because the default message fills any gap.
            return null;
        }

        /// <summary>
        /// Hits the API and pulls down the JSON representation of this job_data from Ralratia.
        /// </summary>
        private Models.JobData GetJobData(string barcode)
        {
            log.InfoFormat("Fetching job id: {0}", barcode);
            var api_resource_path = string.Format("print_jobs/{0}/ralratia_job", barcode);
            var client = new RestClient(Services.ConfigurationService.ApiEndpoint);
            var request = new RestRequest(api_resource_path, Method.GET);
            log.DebugFormat("Making API request for job data: {0}{1}", Services.ConfigurationService.ApiEndpoint, api_resource_path);
            // The header takes the form "Token token=" followed by the machine token.
            request.AddHeader("Authorization", string.Format("Token token={0}", Services.ConfigurationService.MachineToken));
            request.AddParameter("dev_mode", Services.ConfigurationService.DevMode);

            IRestResponse response = client.Execute(request);
            var status_code = ReturnNumericStatusCode(response.StatusCode);
            // Checking for 200 OK
            if (status_code == 200)
            {
                log.DebugFormat("Received JSON response from API: {0}", response.Content);
                var job_data = JsonConvert.DeserializeObject<Models.JobData>(response.Content);
                // This line reads a field of the deserialized object, so it relies on the 200 body
                // holding a JSON object.
                log.DebugFormat("Job data response deserialized for job identifier: {0}", job_data.identifier);
                return job_data;
            }
            else
            {
                log.DebugFormat("Couldn't load design data for this error: {0} {1}", response.Content, response.StatusCode);
                // The failure is only written to the debug log. FetchJob then turns this null into
                // its own null result.
                return null;
            }
        }

        /// <summary>
        /// Returns the HttpStatusCode as an integer value.
        /// </summary>
        private int ReturnNumericStatusCode(HttpStatusCode status_code)
        {
            // The cast gives the numeric HTTP code of the enum value. For example, NotFound
            // becomes 404.
            return (int)status_code;
        }
    }
}
