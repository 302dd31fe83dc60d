using System;
using System.Threading;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;

using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.S3.Model;

using Services;

namespace DorsaVio
{
    class BulkFileWatcher
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private System.Timers.Timer fileCheckTimer;
        /// <summary>
        /// Read once when the watcher is created, so a changed setting needs a new instance.
        /// </summary>
        private string cutFileOutputPath = ConfigurationService.CutFileOutputPath;

        // Used for debugging RipWorks that's acting up
        private int numberOfChecks;
        private int numberOfEmptyChecks;
        private int numberOfEmptyChecksToThrowError;
        /// <summary>
        /// Once the longer counter passes this value, it is reset instead of the shorter one.
        /// </summary>
        private int errorCountToReport = 1000000;
        private DateTime lastRead = DateTime.MinValue;

        public void Start()
        {
            log.DebugFormat("Starting the BulkFileWatcher watcher.");
            // SetFileTimer already enables the timer, so Start here only repeats that.
            SetFileTimer();
            fileCheckTimer.Start();
        }

        private void SetFileTimer()
        {
            // Convert.ToInt32 throws on an empty or non-numeric setting, and the timer rejects
            // zero or negative intervals.
            var intervalMs = Convert.ToInt32(ConfigurationService.FileCheckInterval);
            this.fileCheckTimer = new System.Timers.Timer(intervalMs);
            this.fileCheckTimer.Elapsed += CheckForRipFiles;
            this.fileCheckTimer.Enabled = true;
        }

        private void CreateRipDirectory(string cutFileOutputPath)
        {
            if (!Directory.Exists(cutFileOutputPath))
            {
                Directory.CreateDirectory(cutFileOutputPath);
            }
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread. The timer is stopped first so that two checks do
        /// not handle the same files at once.
        /// </summary>
        private void CheckForRipFiles(object source, System.Timers.ElapsedEventArgs e)
        {
            // Stop timer to avoid files that are being copied to get moved
            this.fileCheckTimer.Stop();

            numberOfChecks++;

            log.DebugFormat("Checking the output folder for the " + AddOrdinal(numberOfChecks) + " time.");

            // Recreated on each tick, so a deleted folder does not stop the checks.
            CreateRipDirectory(cutFileOutputPath);

            // Grab record of what's in the watched folder (RIP output folder) to iterate over all contents
            DirectoryInfo outputFolder = new DirectoryInfo(cutFileOutputPath);

            // Find all files in the directory, order by FIFO (otherwise, you'll get what Windows Explorer uses, i.e. Alphabetical by default)
            FileInfo[] Files = outputFolder.GetFiles().OrderBy(p => p.CreationTime).ToArray();

            // Only top-level files are listed, oldest creation time first. Each is handled before
            // the next, and an upload blocks this loop until it ends.
            foreach (FileInfo fileInformation in Files)
            {
                string fileName = Path.GetFileName(fileInformation.FullName);
                log.DebugFormat("Found files in Caldera hotfolder: {0}.", fileName);

                OnProcessedFolderChanged(fileInformation.FullName);
            }

            numberOfEmptyChecks++;
            numberOfEmptyChecksToThrowError++;

            // Restart timer
            fileCheckTimer.Start();

            // A handled .plt resets both counters, so they count ticks since the last cut file.
            // numberOfEmptyChecks wraps to 0 once above 10, unless the longer counter wraps on the
            // same tick.
            if (numberOfEmptyChecksToThrowError > errorCountToReport)
            {
                numberOfEmptyChecksToThrowError = 0;
            }
            else
            {
                if (numberOfEmptyChecks > 10)
                {
                    numberOfEmptyChecks = 0;
                }
            }
        }
        private string AddOrdinal(int num)
        {
            // Zero and negative numbers get no suffix.
            if (num <= 0) return num.ToString();

            // 11, 12 and 13 take "th" in every hundred: 11th, 112th, 213th. Other numbers follow
            // the last digit: 21st, 102nd, 23rd, 24th.
            switch (num % 100)
            {
                case 11:
                case 12:
                case 13:
                    return num.ToString() + "th";
            }

            switch (num % 10)
            {
                case 1:
                    return num.ToString() + "st";
                case 2:
                    return num.ToString() + "nd";
                case 3:
                    return num.ToString() + "rd";
                default:
                    return num.ToString() + "th";
            }
        }

        /// <summary>
        /// Processes one file found in the watched output folder.
        /// </summary>
        /// <param name="changed_file_path">Full path of the file found in the folder</param>
        private void OnProcessedFolderChanged(String changed_file_path)
        {

            // Cut files, which get uploaded or moved to the printer hot folder.
            string[] ripFilters = { ".plt" };

            // Other files that are kept and moved to the printer hot folder - plt, png, xml and pdf
            string[] fileFilters = { ".plt", ".png", ".xml", ".pdf" };

            // The extension keeps its dot and is lowered, so an upper-case extension fits the
            // lists below too.
            string extension = Path.GetExtension(changed_file_path).ToLowerInvariant();

            // A .plt whose write time equals lastRead skips the upload branch and is moved by the
            // branch below instead.
            DateTime changed_time = File.GetLastWriteTime(changed_file_path);

            // Check to see if the changing item is .plt
            if (ripFilters.Any(extension.Equals) && (changed_time != lastRead) && changed_file_path.Length > 0)
            {
                log.DebugFormat("Found supported file format: " + changed_file_path + ", moving or uploading.");
                numberOfEmptyChecks = 0;
                numberOfEmptyChecksToThrowError = 0;

                try
                {
                    // Depending on server option, path to our storage
                    if (ConfigurationService.StorageLocation == "aws")
                    {
                        // Blocking on the upload keeps the timer stopped until the file is handled.
                        // A failed upload throws here and leaves the file in place.
                        FileUploader upload = new FileUploader();
                        upload.StartUpload(changed_file_path).Wait();
                    }
                    else
                    { // All local (default)  
                        FileMover move = new FileMover();
                        // Passing true only keeps the plain file name, so the name in the hot folder
                        // is unchanged.
                        move.Start(changed_file_path, ConfigurationService.PrinterHotFolderPath, true);
                    }
                }
                catch (Exception ex)
                {
                    // The file stays in place and is picked up again on a later tick.
                    log.DebugFormat("Caught error, retrying upload later: {0}", ex.Message);
                }
            }
            else
            {
                /**
                 * Files that pass the filter below are moved to the printer hot folder,
                 * the rest are deleted to keep the watched folder clean.
                 **/

                try
                {
                    // Now directly check (if) we have a kept file type, if not, delete...
                    if (fileFilters.Any(extension.Equals))
                    {
                        log.DebugFormat("Found file that doesn't meet naming convention: " + changed_file_path + ", Moving to output folder: " + ConfigurationService.PrinterHotFolderPath);

                        FileMover move = new FileMover();
                        move.Start(changed_file_path, ConfigurationService.PrinterHotFolderPath, true);
                    }
                    else
                    {
                        // Anything not in fileFilters is removed for good, including files with no
                        // extension.
                        log.DebugFormat("Found unsupported file format: " + changed_file_path + ", deleting to cleanup the hotfolder.");

                        // Delete it from disk
                        File.Delete(changed_file_path);
                    }

                }
                catch (Exception ex)
                {
                    // The file stays in place and is picked up again on a later tick.
                    log.DebugFormat("Caught error, retrying move later: {0}", ex.Message);
                }


            }
        }
    }
}
