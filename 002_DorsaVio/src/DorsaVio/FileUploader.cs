using System;
using System.IO;
using System.Threading.Tasks;
using System.Reflection;
using System.Net;

using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.S3.Model;

using log4net;

using Services;
using System.Text.RegularExpressions;

namespace DorsaVio
{
    /// <summary>
    /// Upload files to Ralratia's AWS environment.
    /// </summary>
    class FileUploader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Amazon.S3.Transfer.TransferUtility transferUtility;

        private string uploadFile;
        private string uploadKey;
        private string uploadId;

        /// <summary>
        /// Shared by all instances. Each upload disposes it and replaces it with a client built
        /// from that instance's credentials.
        /// </summary>
        private static IAmazonS3 s3Client;

        // Loaded off the config
        private string s3Bucket = ConfigurationService.BucketName;
        /// <summary>
        /// Static, so the region is read from config once per process, when the class is first
        /// used.
        /// </summary>
        private static readonly RegionEndpoint bucketRegion = ParseRegion(ConfigurationService.BucketRegion);
        /// <summary>
        /// Credentials are read from config when each uploader is created.
        /// </summary>
        private BasicAWSCredentials awsCredentials = new BasicAWSCredentials(ConfigurationService.BucketAccessKey, ConfigurationService.BucketSecretToken);

        /// <summary>
        /// The main point of this class - Once the file is turned over, take the job id
        /// from its name and upload the file to the bucket.
        /// </summary>
        /// <param name="file_path"></param>
        public async Task StartUpload(String file_path)
        {
            log.DebugFormat("Starting upload process for file: {0}", file_path);

            // For "prefix-12345678_myfile.plt" this is "12345678". A name without a dash gives an
            // empty id.
            var jobId = GetJobIdFromFilePath(file_path);
            
            // Make sure we're sending data acceptable from the platform.
            // The job id must have at least one number in it.
            int matchesCount = Regex.Matches(jobId, "[0-9]").Count;

            // Any single digit passes, so "ab1" is accepted. An empty id has no digits and is
            // skipped, which leaves the file in the watched folder.
            if (matchesCount >= 1)
            {
                if (!string.IsNullOrWhiteSpace(GetJobIdFromFilePath(file_path)))
                {

                    // A new client and transfer utility are built for every upload.
                    LoadProfileCredentials();

                    SetJobData(file_path, jobId);

                    await UploadFileToS3Async();
                }
                else
                {
                    log.DebugFormat("Job account not able to load. Cannot upload file: {0}", file_path);
                }
            }
            else
            {
                log.DebugFormat("File is the correct format but does not look like a Ralratia job id, skipping: {0} - Found characters: {1}", jobId, matchesCount);
            }


        }

        /// <summary>
        /// Load credentials for AWS from config so if we change from AutoPrinter, we're not stuck with a profile.
        /// </summary>
        private bool LoadProfileCredentials()
        {
            log.DebugFormat("Loding credentials for upload and creating transfer utility.");
            
            s3Client?.Dispose();
            s3Client = new AmazonS3Client(awsCredentials, bucketRegion);
            transferUtility = new TransferUtility(s3Client);

            return true;
        }

        /// <summary>
        /// Set the file & job data as String variables - The source file is then converted into Destination string on upload
        /// </summary>
        /// <param name="file_path"></param>
        /// <param name="id"></param>
        private void SetJobData(String file_path, String id)
        {
            string fileName = RemoveCalderaId(file_path);

            log.DebugFormat("Setting order file to upload: {0}.", fileName);
            
            this.uploadFile = file_path;
            this.uploadId = id;
            // No separator is added after the prefix. "out/roland-01/" with id "123" and file
            // "p-123_a.plt" gives "out/roland-01/123/p-123_a.plt". The key keeps the full file
            // name, dash and id included.
            this.uploadKey = ConfigurationService.BucketUploadPrefix + uploadId + "/" + fileName;

            log.DebugFormat("Upload key: {0}", uploadKey);
            
        }

        /// <summary>
        /// Our main wrapper for the async upload; once it succeeds the local file is removed.
        /// </summary>
        /// <returns></returns>
        private async Task UploadFileToS3Async()
        {
            try
            {
                // TransferUtility chooses a single or multipart upload from the file size.
                var request = new TransferUtilityUploadRequest
                {
                    BucketName = s3Bucket,
                    FilePath = uploadFile,
                    Key = uploadKey
                };


                log.DebugFormat("Starting file upload!: {0} : {1}/{2}", uploadId, s3Bucket, uploadKey);

                // Real upload done here   
                await transferUtility.UploadAsync(request);

                log.DebugFormat("Completed file upload!: {0} : {1}/{2}", uploadId, s3Bucket, uploadKey);

                // Remove the local file, only once it is in the bucket
                ClearUploadedFile(uploadFile);
            }
            catch (AmazonS3Exception s3Exception)
            {
                // S3 and other errors are logged and passed on, so the caller waiting on
                // StartUpload sees the failure and the local file stays for a retry.
                log.DebugFormat(s3Exception.Message);
                throw;
            }
            catch (Exception ex)
            {
                log.DebugFormat(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Clear file at the end. Currently no reason to keep them local.
        /// </summary>
        /// <param name="file_path"></param>
        private void ClearUploadedFile(string file_path)
        {
            // A file locked by another process is left in the watched folder and seen again on a
            // later check.
            if (File.Exists(file_path))
            {
                try
                {
                    File.Delete(file_path);
                }
                catch (IOException)
                {
                    log.DebugFormat("File is currently locked: {0}", file_path);
                }
            }

            // Cleared so the next upload on this instance starts with no leftover values.
            uploadId = "";
            uploadFile = "";
            uploadKey = "";
        }


        /// <summary>
        /// File names carry the job id after the first dash - prefix-12345678_myfile.plt
        /// This gets 12345678, or an empty string when the name has no dash.
        /// </summary>
        /// <param name="filePath"></param>
        private string GetJobIdFromFilePath(string filePath)
        {
            // Only the text between the first and second dash is used, cut at the first
            // underscore: "a-b_c-d" gives "b".
            string[] parts = Path.GetFileNameWithoutExtension(filePath).Split(new char[] { '-' });
            return parts.Length > 1 ? parts[1].Split('_')[0] : string.Empty;
        }

        ///<summary>
        /// Returns the plain file name of a path
        /// </summary>
        /// <param name="filePath">Full file path on the drive</param>
        /// <returns></returns>
        private string RemoveCalderaId(string filePath)
        {
            if (!String.IsNullOrWhiteSpace(filePath))
            {
                return Path.GetFileName(filePath);
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes the characters leading by a split string. Best to use a _ underscore
        /// </summary>
        /// <param name="text">The name to alter</param>
        /// <param name="stopAt">Which character to stop on. For the front it's the number</param>
        /// <returns></returns>
        private string RemoveLeadingString(string text, string stopAt = "_")
        {
            // Same as in FileMover: "123_job.plt" gives "job.plt", and no separator gives an empty
            // string.
            if (!String.IsNullOrWhiteSpace(text))
            {
                int charLocation = IndexOfNth(text, stopAt, 0) + 1;

                if (charLocation > 0)
                {
                    return text.Substring(charLocation);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the characters between the first and second split string.
        /// </summary>
        /// <param name="text">The name to read</param>
        /// <param name="stopAt">The split string</param>
        /// <returns></returns>
        private string GetMiddleCharacter(string text, string stopAt = "_")
        {
            // Needs two separators: "a_12_b" gives "12". With fewer than two, the result is empty.
            if (!String.IsNullOrWhiteSpace(text))
            {
                int startLocation = IndexOfNth(text, stopAt, 0) + 1;
                int stopLocation = IndexOfNth(text, stopAt, 1);

                if (startLocation > 0 && stopLocation > 0)
                {
                    int length = (stopLocation - startLocation);
                    return text.Substring(startLocation, length);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same as FileMover.IndexOfNth: nth is zero-based, and the result is -1 when not found.
        /// </summary>
        public int IndexOfNth(string str, string value, int nth = 0)
        {
            if (nth < 0)
            {
                throw new ArgumentException("Can not find a negative index of substring in string. Must start with 0");
            }

            int offset = str.IndexOf(value);
            for (int i = 0; i < nth; i++)
            {
                if (offset == -1)
                    return -1;
                offset = str.IndexOf(value, offset + 1);
            }

            return offset;
        }

        /// <summary>
        /// Parse the region from the config string
        /// </summary>
        /// <param name="region"></param>
        /// <returns></returns>
        private static RegionEndpoint ParseRegion(string region)
        {
            // Names must match exactly, case included. Any other value, empty included, falls back
            // to USEast1.
            switch (region)
            {
                case "APNortheast1":
                    return RegionEndpoint.APNortheast1;
                case "APSoutheast1":
                    return RegionEndpoint.APSoutheast1;
                case "APSoutheast2":
                    return RegionEndpoint.APSoutheast2;
                case "CNNorth1":
                    return RegionEndpoint.CNNorth1;
                case "EUWest1":
                    return RegionEndpoint.EUWest1;
                case "EUCentral1":
                    return RegionEndpoint.EUCentral1;
                case "SAEast1":
                    return RegionEndpoint.SAEast1;
                case "USEast1":
                    return RegionEndpoint.USEast1;
                case "USGovCloudWest1":
                    return RegionEndpoint.USGovCloudWest1;
                case "USWest1":
                    return RegionEndpoint.USWest1;
                case "USWest2":
                    return RegionEndpoint.USWest2;
                default:
                    return RegionEndpoint.USEast1;
            }           
        }

        private int ReturnNumericStatusCode(HttpStatusCode status_code)
        {
            // The enum's underlying value, so NotFound gives 404.
            return (int)status_code;
        }

    }
}
