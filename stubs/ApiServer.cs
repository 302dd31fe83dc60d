using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    /// <summary>
    /// Stand-in for the platform API both programs call (apiEndpoint). It answers every route the
    /// programs use from seed/seed.json, serves seed/files under /files/, and records what the
    /// programs report (signed-in employees, printed jobs, layout lengths).
    /// </summary>
    public class ApiServer : StubServer
    {
        private readonly JObject seed;
        private readonly string files_folder;

        public readonly List<string> SignedInEmployees = new List<string>();
        public readonly List<string> PrintedJobs = new List<string>();
        public readonly Dictionary<string, string> ChunkLengths = new Dictionary<string, string>();

        public ApiServer(string seed_folder)
        {
            seed = JObject.Parse(File.ReadAllText(Path.Combine(seed_folder, "seed.json")));
            files_folder = Path.Combine(seed_folder, "files");
            NumberChunks();
        }

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string[] parts = request.Url.AbsolutePath.Trim('/').Split('/');
            if (request.HttpMethod == "GET" && parts[0] == "files")
            {
                string file = Path.Combine(files_folder, string.Join("/", parts.Skip(1)));
                if (File.Exists(file))
                {
                    Reply(context, 200, File.ReadAllBytes(file), "application/octet-stream");
                }
                else
                {
                    Reply(context, 404, "", "text/plain");
                }
                return;
            }

            var machine = seed["machines"].FirstOrDefault(m => "Token token=" + m["token"] == request.Headers["Authorization"]);
            if (machine == null)
            {
                Json(context, 401, new JObject { ["message"] = "Unknown machine token." });
                return;
            }

            var parameters = Parameters(request);
            string id = parts.Length > 1 ? parts[1] : "";
            string action = parts.Length > 2 ? parts[2] : "";
            string route = string.Format("{0} {1}{2}{3}", request.HttpMethod, parts[0], parts.Length > 1 ? "/:id" : "", action == "" ? "" : "/" + action);
            string base_url = request.Url.GetLeftPart(UriPartial.Authority) + "/files/";

            switch (route)
            {
                case "GET status/:id":
                    Json(context, 200, new JObject { ["id"] = machine["id"], ["name"] = machine["name"], ["status"] = machine["status"] });
                    return;
                case "POST employees/:id":
                    var employee = seed["employees"].FirstOrDefault(e => (string)e["pin"] == parameters["access_pin"]);
                    if (id != "login" || employee == null)
                    {
                        Json(context, 401, new JObject { ["message"] = "Employee PIN not recognised." });
                        return;
                    }
                    SignedInEmployees.Add((string)employee["id"]);
                    Json(context, 200, new JObject { ["message"] = "Signed in.", ["employee_id"] = employee["id"], ["employee_name"] = employee["name"] });
                    return;
                case "POST employees/:id/logout":
                    Json(context, SignedInEmployees.Remove(id) ? 200 : 404, new JObject { ["message"] = "Signed out." });
                    return;
                case "GET print_jobs/:id/ralratia_job":
                    var job = seed["jobs"].FirstOrDefault(j => (string)j["barcode"] == id);
                    if (job == null)
                    {
                        Json(context, 404, new JObject { ["message"] = "Job not found." });
                        return;
                    }
                    var job_data = (JObject)job.DeepClone();
                    job_data["artwork_file_path"] = base_url + job["artwork_file_path"];
                    job_data["thumbnail_file_path"] = base_url + job["thumbnail_file_path"];
                    Json(context, 200, job_data);
                    return;
                case "GET print_jobs/:id/bulk_order_print_groups":
                    var label = seed["bulk_labels"].FirstOrDefault(l => (string)l["order_stock_label_id"] == id);
                    if (label == null)
                    {
                        Json(context, 404, new JObject { ["message"] = string.Format("Order stock label {0} was not found.", id) });
                        return;
                    }
                    var groups = (JObject)label.DeepClone();
                    foreach (var group in groups["print_groups"])
                    {
                        group["artwork_file_path"] = base_url + group["artwork_file_path"];
                        group["thumbnail_file_path"] = base_url + group["thumbnail_file_path"];
                    }
                    Json(context, 200, groups);
                    return;
                case "GET print_jobs/:id/job_rip_files_on_s3":
                    string rip_folder = Path.Combine(files_folder, "rip", id);
                    var rip_files = new JArray();
                    if (Directory.Exists(rip_folder))
                    {
                        foreach (var file in new DirectoryInfo(rip_folder).GetFiles().OrderBy(f => f.Name))
                        {
                            rip_files.Add(new JObject { ["key"] = "rip/" + id + "/" + file.Name, ["filename"] = file.Name, ["size"] = file.Length, ["last_modified"] = file.LastWriteTimeUtc, ["presigned_url"] = base_url + "rip/" + id + "/" + file.Name });
                        }
                    }
                    var rip_job = seed["jobs"].FirstOrDefault(j => (string)j["id"] == id);
                    Json(context, 200, new JObject { ["job_id"] = int.Parse(id), ["print_location"] = rip_job?["print_location"], ["files"] = rip_files });
                    return;
                case "PUT print_jobs/:id/file_printed":
                    PrintedJobs.Add(id);
                    Json(context, 200, new JObject { ["message"] = "File printed." });
                    return;
                case "GET print_batches":
                    Batch(context, seed["batches"].FirstOrDefault(b => (string)b["workflow_state"] != "printed"));
                    return;
                case "GET print_batches/:id/batch_by_id":
                    Batch(context, seed["batches"].FirstOrDefault(b => (string)b["id"] == id));
                    return;
                case "GET print_batches/:id":
                case "GET print_orders/:id":
                case "GET print_jobs/:id":
                    var sheets = Sheets(parts[0], id).Where(s => string.IsNullOrEmpty(parameters["variant_type"]) || (string)s["variant_type"] == parameters["variant_type"]).ToList();
                    if (sheets.Count == 0)
                    {
                        Json(context, 404, new JObject { ["message"] = "No gang sheets found." });
                        return;
                    }
                    var answer = new JArray();
                    foreach (var sheet in sheets)
                    {
                        var gang_sheet = (JObject)sheet.DeepClone();
                        gang_sheet.Remove("batch_id");
                        gang_sheet.Remove("variant_type");
                        gang_sheet["url"] = base_url + sheet["url"];
                        if (parameters["chunked"] != "true")
                        {
                            gang_sheet["chunk"] = 1;
                            gang_sheet["chunk_count"] = 1;
                        }
                        answer.Add(gang_sheet);
                    }
                    Json(context, 200, answer);
                    return;
                case "GET print_batches/:id/layout":
                case "GET print_orders/:id/layout":
                case "GET print_jobs/:id/layout":
                    var layout_sheets = Sheets(parts[0], id).Where(s => parameters["chunk"] == null || (string)s["chunk"] == parameters["chunk"]).ToList();
                    if (layout_sheets.Count == 0)
                    {
                        Json(context, 404, new JObject { ["message"] = "No gang sheets found." });
                        return;
                    }
                    var xml = new StringBuilder("<WASATCH ACTION=\"JOB\"><PRINTUNIT>" + machine["print_unit"] + "</PRINTUNIT>");
                    foreach (var sheet in layout_sheets)
                    {
                        xml.Append("<FILE>" + System.Security.SecurityElement.Escape((string)sheet["filename"]) + "</FILE>");
                    }
                    Reply(context, 200, xml.Append("</WASATCH>").ToString(), "application/xml");
                    return;
                case "PUT print_orders/:id":
                case "PUT print_jobs/:id":
                    ChunkLengths[parts[0] + "/" + id] = parameters["chunk_length"];
                    Json(context, 200, new JObject { ["message"] = "Length recorded." });
                    return;
            }
            Json(context, 404, new JObject { ["message"] = "No route for " + route });
        }

        /// <summary>
        /// Numbers each job's sheets into chunks of chunk_size, in seed order.
        /// </summary>
        private void NumberChunks()
        {
            int chunk_size = (int)seed["chunk_size"];
            foreach (var job_sheets in seed["gang_sheets"].GroupBy(s => (string)s["job_id"]))
            {
                int position = 0;
                int chunk_count = (job_sheets.Count() + chunk_size - 1) / chunk_size;
                foreach (var sheet in job_sheets)
                {
                    sheet["chunk"] = position++ / chunk_size + 1;
                    sheet["chunk_count"] = chunk_count;
                }
            }
        }

        private IEnumerable<JToken> Sheets(string kind, string id)
        {
            string key = kind == "print_batches" ? "batch_id" : kind == "print_orders" ? "order_id" : "job_id";
            return seed["gang_sheets"].Where(s => (string)s[key] == id);
        }

        private void Batch(HttpListenerContext context, JToken batch)
        {
            if (batch == null)
            {
                Json(context, 404, new JObject { ["message"] = "No batch found." });
                return;
            }
            Json(context, 200, batch);
        }

        /// <summary>
        /// Query parameters, then the form body that RestSharp sends for POST and PUT.
        /// </summary>
        private static NameValueCollection Parameters(HttpListenerRequest request)
        {
            var parameters = new NameValueCollection(request.QueryString);
            string body = Encoding.UTF8.GetString(ReadBody(request));
            if ((request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
            {
                foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] field = pair.Split(new[] { '=' }, 2);
                    parameters[Decode(field[0])] = field.Length > 1 ? Decode(field[1]) : "";
                }
            }
            return parameters;
        }

        private static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        private static void Json(HttpListenerContext context, int status, JToken body)
        {
            Reply(context, status, body.ToString(), "application/json");
        }
    }
}
