/*
 * Wraps REST calls to the configured API: it fetches a queue of gang sheets, a layout XML for the
 * sheet at the head of that queue, the current or a named batch, and sends back a printed length.
 * Each method builds a new RestClient on ConfigurationService.ApiEndpoint, adds a token
 * Authorization header from MachineToken and an employee_id parameter, and executes synchronously.
 * Results are returned only on status 200; any other status is logged and yields null, or nothing
 * for the PUT. FetchWasatchData reads the first queued sheet, so it needs a non-empty queue, and
 * in batch mode it also needs the Batch from GetCurrentBatch. The only shared state is the static
 * logger.
 */
using log4net;
using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using Models;

namespace DorsaVio
{
    class JobLoader
    {
        /// <summary>
        /// The logger is named after the declaring type, found by reflection, so it is JobLoader.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Queue<GangSheet> FetchGangSheets(string url, int employee_id, string variant_type = null)
        {
            // A null url becomes an empty resource, so the request goes to the endpoint root.
            var job_url = url ?? "";

            var client = new RestClient(Services.ConfigurationService.ApiEndpoint);

            var request = new RestRequest(job_url, Method.GET);

            log.DebugFormat("Making API request for job data: {0}{1} variant_type={2}", Services.ConfigurationService.ApiEndpoint, job_url, variant_type ?? "(legacy)");
            request.AddHeader("Authorization", string.Format("Token token={0}", Services.ConfigurationService.MachineToken));

            // On a GET, RestSharp sends this parameter in the query string alongside chunked and
            // variant_type.
            request.AddParameter("employee_id", employee_id);

            if (Services.ConfigurationService.ChunkedPrinting)
            {
                request.AddQueryParameter("chunked", "true");
            }

            // Let the server filter the items by variant type.
            if (!string.IsNullOrEmpty(variant_type))
            {
                request.AddQueryParameter("variant_type", variant_type);
            }

            var response = client.Execute(request);

            // Only exactly 200 counts as success, so a 201 or 204 also returns null.
            if (ReturnNumericStatusCode(response.StatusCode) == 200)
            {
                log.DebugFormat("Received JSON response from API: {0}", response.Content);

                // The JSON array is read in order, so its first element becomes the head that
                // FetchWasatchData uses.
                return JsonConvert.DeserializeObject<Queue<GangSheet>>(response.Content);
            }
            else
            {
                log.DebugFormat("Couldn't load design data for this error: {0} {1}", response.Content, response.StatusCode);
                return null;
            }
        }

        public XmlDocument FetchWasatchData(Queue<GangSheet> gang_queue, string current_work_type, bool print_by_order, int employee_id, Batch current_batch = null)
        {
            log.InfoFormat("Fetching Wasatch Layout: {0} print by order: {1}", current_work_type, print_by_order);

            var url_path = "";

            // First() throws InvalidOperationException on an empty queue.
            var head_sheet = gang_queue.First();
            // Order mode or print_by_order wins over the work type. For example, "batch" with
            // print_by_order true gives print_orders/{order_id}/layout. A "batch" whose print_type
            // is "multi_print" uses the head sheet's job layout. Every other case uses
            // current_batch.id. For "batch" or any unknown type, current_batch must be non-null or
            // a NullReferenceException follows.
            if (current_work_type == "order" | print_by_order == true)
            {
                url_path = string.Format("print_orders/{0}/layout", head_sheet.order_id);

            }
            else if (current_work_type == "job" || (current_work_type == "batch" && current_batch.print_type == "multi_print"))
            {
                url_path = string.Format("print_jobs/{0}/layout", head_sheet.job_id);
            }
            else
            {
                url_path = string.Format("print_batches/{0}/layout", current_batch.id);
            }

            var client = new RestClient(Services.ConfigurationService.ApiEndpoint);

            var request = new RestRequest(url_path, Method.GET);

            log.DebugFormat("Making API request for job data: {0}{1}", Services.ConfigurationService.ApiEndpoint, url_path);
            request.AddHeader("Authorization", string.Format("Token token={0}", Services.ConfigurationService.MachineToken));
            request.AddParameter("employee_id", employee_id);

            //Add Chunked feature
            if (head_sheet.chunk_count > 1)
            {
                log.InfoFormat("Requesting chunk {0} of {1} for this layout.", head_sheet.chunk, head_sheet.chunk_count);
                request.AddQueryParameter("chunk", head_sheet.chunk.ToString());
            }

            var response = client.Execute(request);

            if (ReturnNumericStatusCode(response.StatusCode) == 200)
            {
                var xmlDoc = new XmlDocument(); // A full class instance of a Microsoft XmlDocument

                log.DebugFormat("Received XML response from API: {0}", response.Content);

                // LoadXml throws XmlException on content that is not well-formed, and nothing here
                // catches it.
                xmlDoc.LoadXml(response.Content);

                //return the xmlDoc
                return xmlDoc;
            }
            else
            {
                log.DebugFormat("Couldn't load design data for this error: {0} {1}", response.Content, response.StatusCode);
                return null;
            }

        }

        public Batch GetCurrentBatch(int employee_id, string batch_id = null)
        {
            // Without batch_id the collection path is used. With batch_id "42" the path becomes
            // print_batches/42/batch_by_id, with the id inserted as given.
            var url_path = "print_batches";

            if (batch_id != null)
            {
                url_path = "print_batches/" + batch_id + "/batch_by_id";
            }

            var client = new RestClient(Services.ConfigurationService.ApiEndpoint);

            var request = new RestRequest(url_path, Method.GET);

            log.DebugFormat("Making API request for job data: {0}{1}", Services.ConfigurationService.ApiEndpoint, url_path);
            request.AddHeader("Authorization", string.Format("Token token={0}", Services.ConfigurationService.MachineToken));

            request.AddParameter("employee_id", employee_id);

            var response = client.Execute(request);

            if (ReturnNumericStatusCode(response.StatusCode) == 200)
            {
                log.DebugFormat("Received JSON response from API: {0}", response.Content);

                var batch = JsonConvert.DeserializeObject<Batch>(response.Content);
                log.DebugFormat("Batch data response deserialized for batch id: {0}", batch.id);

                return batch;
            }
            else
            {
                log.DebugFormat("Couldn't load batch data for this error: {0} {1}", response.Content, response.StatusCode);
                return null;
            }
        }

        /// <summary>
        /// job_id takes precedence over order_id. With order 7 and job 3, the PUT goes to
        /// print_jobs/3, and order_id then appears only in the log.
        /// </summary>
        public void PutOrderHeightInRalratia(double height, int employee_id, int order_id, int? job_id = null)
        {

            log.InfoFormat("Putting order data for id: {0} with height: {1}", order_id, height);

            var url_path = string.Format("print_orders/{0}", order_id);

            if (job_id != null)
            {
                url_path = string.Format("print_jobs/{0}", job_id);
            }

            var client = new RestClient(Services.ConfigurationService.ApiEndpoint);

            var request = new RestRequest(url_path, Method.PUT);

            log.DebugFormat("Making API request for job data: {0}{1}", Services.ConfigurationService.ApiEndpoint, url_path);
            request.AddHeader("Authorization", string.Format("Token token={0}", Services.ConfigurationService.MachineToken));

            // The printed length goes to the server under the name chunk_length, with a decimal
            // point whatever the machine's culture.
            request.AddParameter("chunk_length", height.ToString(CultureInfo.InvariantCulture));
            // On a PUT, RestSharp sends these parameters in the request body, not the query
            // string.
            request.AddParameter("employee_id", employee_id);

            var response = client.Execute(request);

            // The method returns void on both paths, so a failed update is visible to the caller
            // only through the debug log.
            if (ReturnNumericStatusCode(response.StatusCode) == 200)
            {
                log.DebugFormat("Received JSON response from API: {0}", response.Content);
                return;
            }
            else
            {
                log.DebugFormat("Couldn't load design data for this error: {0} {1}", response.Content, response.StatusCode);
            }
        }

        /// <summary>
        /// The cast yields the enum's underlying value, for example HttpStatusCode.OK becomes 200.
        /// </summary>
        private int ReturnNumericStatusCode(HttpStatusCode status_code)
        {
            return (int)status_code;
        }
    }
}
