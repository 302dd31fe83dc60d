using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using IxnoVan.Models;
using RestSharp;

namespace IxnoVan.Services
{
    /// <summary>
    /// Service for fetching RIP files from S3 via API
    /// </summary>
    public class RipFileService
    {
        /// <summary>
        /// One logger per declaring type, so entries carry the RipFileService category.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Fetches RIP files for a job from the API (GET /print_jobs/:job_id/job_rip_files_on_s3)
        /// </summary>
        /// <param name="jobId">The job ID to fetch RIP files for</param>
        /// <returns>RipFilesResponse containing file list and metadata</returns>
        public RipFilesResponse GetJobRipFiles(int jobId)
        {
            log.InfoFormat("Fetching RIP files for job id: {0}", jobId);
            
            // The path is relative, so ApiEndpoint must end with a slash for the two to join as
            // one URL; the debug log below concatenates them the same way.
            var url = string.Format("print_jobs/{0}/job_rip_files_on_s3", jobId);
            
            var restClient = new RestClient(ConfigurationService.ApiEndpoint);
            var request = new RestRequest(url, Method.GET);
            
            log.DebugFormat("Making API request for RIP files: {0}{1}", ConfigurationService.ApiEndpoint, url);
            
            // The machine token goes in the Authorization header; an empty token still sends the
            // header and leaves rejection to the server.
            request.AddHeader("Authorization", string.Format("Token token={0}", ConfigurationService.MachineToken));
            var response = restClient.Execute(request);
            
            // Only exactly 200 counts as success; any other 2xx, a redirect or a transport failure
            // with status 0 falls through to the error path and returns null.
            if (ReturnNumericStatusCode(response.StatusCode) == 200)
            {
                log.DebugFormat("Received JSON response from RIP files API: {0}", response.Content);
                // An empty or "null" body deserializes to null, so a 200 can still return null;
                // the null-conditional count below logs 0 in that case.
                var jsonResponse = JsonConvert.DeserializeObject<RipFilesResponse>(response.Content);
                log.InfoFormat("Found {0} RIP files for job {1}", jsonResponse?.Files?.Count ?? 0, jobId);
                return jsonResponse;
            }
            
            log.ErrorFormat("Couldn't load RIP files for job {0}. Status: {1}, Response: {2}", jobId, response.StatusCode, response.Content);
            return null;
        }

        /// <summary>
        /// Downloads a file from a presigned S3 URL
        /// </summary>
        /// <param name="presignedUrl">The presigned S3 URL</param>
        /// <param name="destinationPath">Full path where the file should be saved</param>
        /// <returns>True if download succeeded, false otherwise</returns>
        public async Task<bool> DownloadFileFromPresignedUrl(string presignedUrl, string destinationPath)
        {
            // The blocking WebClient download runs on a pool thread so the awaiting caller,
            // typically the WPF UI thread, is not held up.
            return await Task.Run(() =>
            {
                try
                {
                    log.DebugFormat("Downloading file from presigned URL to: {0}", destinationPath);
                    
                    // Ensure directory exists
                    var directory = Path.GetDirectoryName(destinationPath);
                    // GetDirectoryName returns null for a root path, and Directory.Exists(null) is
                    // false, so CreateDirectory would then throw and be caught below as an
                    // unexpected error.
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                        log.DebugFormat("Created directory: {0}", directory);
                    }

                    // Download file using WebClient
                    using (var client = new WebClient())
                    {
                        // DownloadFile overwrites an existing file at the destination; a failed
                        // transfer can leave a partial file behind.
                        client.DownloadFile(presignedUrl, destinationPath);
                        log.InfoFormat("Successfully downloaded file to: {0}", destinationPath);
                        return true;
                    }
                }
                catch (WebException wex)
                {
                    log.ErrorFormat("Failed to download file from presigned URL: {0}", wex);
                    return false;
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Unexpected error downloading file: {0}", ex);
                    return false;
                }
            });
        }

        /// <summary>
        /// Downloads all RIP files for a job to a specified folder
        /// </summary>
        /// <param name="jobId">The job ID</param>
        /// <param name="destinationFolder">Folder where files should be saved</param>
        /// <returns>Number of files successfully downloaded</returns>
        public async Task<int> DownloadAllRipFiles(int jobId, string destinationFolder)
        {
            // This call is synchronous, so the API round-trip blocks the caller before the first
            // await.
            var ripFilesResponse = GetJobRipFiles(jobId);
            
            // A null response, a missing list and an empty list are all reported as zero
            // downloads, so callers cannot tell an API failure from a job with no files.
            if (ripFilesResponse == null || ripFilesResponse.Files == null || ripFilesResponse.Files.Count == 0)
            {
                log.InfoFormat("No RIP files found for job {0}", jobId);
                return 0;
            }

            log.InfoFormat("Downloading {0} RIP files for job {1} to folder: {2}", 
                ripFilesResponse.Files.Count, jobId, destinationFolder);

            int successCount = 0;
            foreach (var file in ripFilesResponse.Files)
            {
                try
                {
                    // Path.Combine returns the filename alone when it is rooted, and ".." segments
                    // can climb out, so the result is checked before any write.
                    var destinationPath = Path.Combine(destinationFolder, file.Filename);
                    
                    // A skipped file is not counted, so the returned total falls short of
                    // Files.Count.
                    if (!IsInsideFolder(destinationFolder, destinationPath))
                    {
                        log.ErrorFormat("Skipping RIP file {0}: it resolves outside folder {1}", file.Filename, destinationFolder);
                        continue;
                    }
                    
                    log.DebugFormat("Downloading: {0} ({1} bytes)", file.Filename, file.Size);
                    
                    // Files download one at a time; a failure is logged and the loop moves on to
                    // the next file.
                    if (await DownloadFileFromPresignedUrl(file.PresignedUrl, destinationPath))
                    {
                        successCount++;
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Failed to download {0}: {1}", file.Filename, ex);
                }
            }

            log.InfoFormat("Successfully downloaded {0} of {1} RIP files for job {2}", 
                successCount, ripFilesResponse.Files.Count, jobId);
            
            return successCount;
        }

        /// <summary>
        /// Checks that a path resolves to a location inside the given folder
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // An empty base means the current working directory.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops a sibling such as "C:\jobs2" from matching base
            // "C:\jobs".
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(path);
            // Case-insensitive to match Windows path comparison.
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts HttpStatusCode enum to numeric int
        /// </summary>
        private int ReturnNumericStatusCode(HttpStatusCode status_code)
        {
            return (int)status_code;
        }
    }
}
