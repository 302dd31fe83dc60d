/*
 * A WPF window that runs a print station: it boots on a pool thread, checks the machine with a
 * REST API, takes an operator PIN login and then loads scanned jobs into the printer's hot folder.
 * A scanned id is stripped to letters and digits, and ids starting with L go to the bulk order
 * path while others fetch one job. A job's RIP files or artwork are downloaded into a temp folder,
 * with offsets from a matching KSF XML file written into the file name or the KSF copied beside
 * it. The temp folder is then emptied into the hot folder and the job is reported printed.
 * JobReady, CurrentJob and the static jobTimer are shared between these paths: a single scan
 * disables entry and starts a timer whose expiry clears CurrentJob, and each finishing step checks
 * that CurrentJob is still the job it started with.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Net;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

using System.Timers;

using RestSharp;

using IxnoVan.Models;
using IxnoVan.Services;

using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace IxnoVan
{

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One timer serves the current single-job scan; it is replaced on each DisableJobEntry,
        /// stopped by EnableJobEntry and disposed when the window closes.
        /// </summary>
        private static System.Timers.Timer jobTimer;

        private string ApiKey { get; set; }
        private string MachineName { get; set; }
        private string OperatorName { get; set; }
        private int OperatorId { get; set; }
        private Job CurrentJob { get; set; }
        /// <summary>
        /// Gates InitJobDataRequest: false while a job or bulk order is loading and set back to
        /// true only by EnableJobEntry.
        /// </summary>
        private bool JobReady = true;
        /// <summary>
        /// Read once when the window is built; SetupFolders creates this folder and
        /// CopyTempFilesToHotFolder writes into it.
        /// </summary>
        private string printer_hot_folder_path = ConfigurationService.PrinterHotFolderPath;

        public MainWindow()
        {
            InitializeComponent();

            this.Title = $"Ralratia - Kornit Printer - {getRunningVersion()}";

            // StartApp does blocking file and REST work, so it runs on a pool thread and every UI
            // change it makes goes through Dispatcher.Invoke.
            ThreadPool.QueueUserWorkItem(StartApp);
        }

        private System.Version getRunningVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Disposing here keeps a pending reset from firing against a closing window.
            if (jobTimer != null)
            {
                jobTimer.Dispose();
            }
        }

        /// <summary>
        /// Boot order: read the token, create folders, check machine status, and attach the login
        /// and scan handlers only when that check returns 200.
        /// </summary>
        private void StartApp(object state)
        {
            ApiKey = ConfigurationService.MachineToken;

            log.DebugFormat("API Key is set: {0}", !string.IsNullOrEmpty(ApiKey));

            // Runs before the token check, so the folders are created even when the configuration
            // is missing.
            SetupFolders();

            // Only a null token takes the lockdown branch; when the status check fails instead,
            // LoadApp never runs and no login or scan handlers are attached.
            if (ApiKey != null)
            {
                if (GetMachineStatus())
                {
                    LoadApp();
                }
            }
            else
            {
                // Show error, don't let anything happen
                Dispatcher.Invoke(new Action(() => LockDownApp("Error. Couldn't find the machine configuration settings to boot. Please speak to a supervisor.")));
                // Runs after LockDownApp, whose HideActionButtons shows the login form, so this
                // call's collapse of that form is the one that stays.
                Dispatcher.Invoke(new Action(() => HideAllButtons()));
            }
        }

        /// <summary>
        /// Called on the boot thread, so each UI step is invoked onto the dispatcher; MachineName
        /// was set by GetMachineStatus just before.
        /// </summary>
        private void LoadApp()
        {
            // Update machine name
            Dispatcher.Invoke(new Action(() => DisplayMachineName(MachineName)));

            // Show user login form
            Dispatcher.Invoke(new Action(() => DisplayStatusMessage("Please login with your employee access PIN to start loading jobs.")));

            // Show login button
            Dispatcher.Invoke(new Action(() => AttachEvents()));

            // Enable job load button
            Dispatcher.Invoke(new Action(() => AttachLoadEvents()));
        }

        /// <summary>
        /// Reached from AttemptLogin, which runs from the login click and key handlers after
        /// OperatorName and OperatorId are set.
        /// </summary>
        private void LoginEmployee()
        {
            // Update user name
            Dispatcher.Invoke(new Action(() => DisplayOperatorName(OperatorName)));

            // Show logout button and other user functions
            Dispatcher.Invoke(new Action(() => ShowActionButtons()));

            // Show status message
            Dispatcher.Invoke(new Action(() => DisplayStatusMessage("Successfully logged in. Please start scanning jobs to load the print queue.")));

            // Set focus on job entry field
            JobIdField.Focus();
        }

        /// <summary>
        /// The logout request is sent synchronously; the window returns to the login layout only on
        /// a 200 response, and on any other code the operator stays logged in.
        /// </summary>
        private void LogoutEmployee()
        {
            RestClient client = new RestClient(ConfigurationService.ApiEndpoint);
            RestRequest request = GenerateApiRequest($"employees/{OperatorId}/logout", Method.POST);
            IRestResponse response = client.Execute(request);

            if (ReturnNumericStatusCode(response.StatusCode) == 200)
            {
                // Hide all buttons
                HideActionButtons();

                // Show status message
                Dispatcher.Invoke(new Action(() => DisplayStatusMessage("Operator has been logged out. Please login to start printing.")));

                // Reset operator to default
                OperatorId = 0;

                // Set focus on login
                PinLoginField.Focus();
                // Clears both preview slots so the next operator starts with no thumbnails.
                ThumbnailOne.Source = null;
                ThumbnailTwo.Source = null;

                // Dropping CurrentJob makes any download still running see a different job and
                // stop without finishing the load.
                ResetCurrentJob();
            }
            else
            {
                Dispatcher.Invoke(new Action(() => DisplayStatusMessage("Could not logout the employee. Please try again or restart the application.")));
            }
        }

        /// <summary>
        /// Called only from DisableJobEntry, once per single-job scan.
        /// </summary>
        private void SetTimer()
        {
            // The previous scan's timer is disposed, so it can't fire ResetJob for this one.
            if (jobTimer != null)
            {
                jobTimer.Dispose();
            }

            // Create a timer with the configured interval.
            jobTimer = new System.Timers.Timer(int.Parse(ConfigurationService.JobTimeInterval));

            // Hook up the Elapsed event for the timer.
            jobTimer.Elapsed += ResetJob;

            // AutoReset keeps its default of true, but the first Elapsed reaches EnableJobEntry
            // through CurrentJobFailed and stops the timer there.
            jobTimer.Enabled = true;
        }

        /// <summary>
        /// Fires when a single-job load has run past the configured interval; clearing CurrentJob
        /// here is what the download paths later detect.
        /// </summary>
        private void ResetJob(Object source, ElapsedEventArgs e)
        {
            log.DebugFormat("Timer to reset elapsed.");

            CurrentJobFailed("Timer for job load failed and a new job can now be scanned.");
        }

        /// <summary>
        /// Callable from any thread: the message, the job reset and the re-enabling of entry all
        /// run together on the UI thread.
        /// </summary>
        private void CurrentJobFailed(string error_message)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                DisplayStatusMessage(error_message);
                ResetCurrentJob();
                EnableJobEntry();
            }));
        }

        /// <summary>
        /// A folder that can't be created only produces a status message with the exception text;
        /// boot carries on.
        /// </summary>
        private void SetupFolders()
        {
            if (!Directory.Exists(printer_hot_folder_path))
            {
                try
                {
                    Directory.CreateDirectory(printer_hot_folder_path);
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(new Action(() => DisplayStatusMessage("Path to the printer hotfolder doesn't exist and can't be created. Please contact a supervisor." + ex?.ToString())));
                }
            }

            if (!Directory.Exists(ConfigurationService.NasLookupPath))
            {
                try
                {
                    Directory.CreateDirectory(ConfigurationService.NasLookupPath);
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(new Action(() => DisplayStatusMessage("Path to the temprorary hotfolder doesn't exist and can't be created. Please contact a supervisor." + ex?.ToString())));
                }
            }
        }

        /// <summary>
        /// Touches controls, so it must run on the UI thread; stopping the timer keeps a finished
        /// load from being reported later as timed out.
        /// </summary>
        private void EnableJobEntry()
        {
            if (jobTimer != null)
            {
                jobTimer.Stop();
            }

            // Reset the field to default
            JobReady = true;
            JobIdField.IsEnabled = true;
            JobLoadButton.IsEnabled = true;
            ClearAndFocusField(JobIdField);
        }

        private void DisableJobEntry()
        {
            // JobReady false makes further scans show their cleaned id and do nothing else until
            // entry is enabled again.
            JobReady = false;
            JobIdField.IsEnabled = false;
            JobLoadButton.IsEnabled = false;

            // Each call makes a new timer in place of the previous one.
            SetTimer();
            jobTimer.Start();
        }

        /// <summary>
        /// Runs on the UI thread, either after an awaited download in InitJobDataRequest or from
        /// the background RIP task through Dispatcher.Invoke.
        /// </summary>
        private void CompleteJobLoad()
        {
            string job_id;

            // For "12345_front_2.png" the name part is "12345_front_2", the last underscore cuts
            // it to "12345_front", and the first segment "12345" is the id.
            job_id = GetJobIdFromFilePath(CurrentJob.file_name);

            log.DebugFormat("Job id parsed from file name is: {0} - {1}", job_id, CurrentJob.file_name);

            // The thumbnail is shown before the files are moved, so it appears even when the move
            // then fails.
            BitmapImage thumb_image = GetBitmapFromThumbURL(CurrentJob.thumbnail_file_path);

            if (thumb_image != null)
            {
                AddToThumbnailDisplay(thumb_image);
            }

            if (job_id != null)
            {
                // Activity is reported only when a job id can be read from the file name. Files
                // are moved to the hot folder only in that case too, and the job is marked only
                // once they are there.
                if (!CopyTempFilesToHotFolder())
                {
                    CurrentJobFailed("Could not move the files to the printer hot folder. Please contact a supervisor.");
                    // CurrentJobFailed already resets the job and re-enables entry, so the success
                    // steps below are skipped.
                    return;
                }

                SetJobActivity(job_id, "scanned");
            }

            Dispatcher.Invoke(new Action(() => EnableJobEntry()));
            Dispatcher.Invoke(new Action(() => DisplayStatusMessage("All files loaded for this job. Ready for next job.")));

            // Cleared last, so CurrentJob keeps its value through the file move and the activity
            // report above.
            ResetCurrentJob();
        }

        private void ResetCurrentJob()
        {
            CurrentJob = null;
        }

        private void AddToThumbnailDisplay(BitmapImage bitmap)
        {
            // A two-slot history: the newest image goes into the first slot, the previous one
            // moves to the second, and the older one is dropped.
            ThumbnailTwo.Source = ThumbnailOne.Source;
            ThumbnailOne.Source = bitmap;
        }

        private BitmapImage GetBitmapFromThumbURL(string thumb_file_path)
        {
            log.DebugFormat("Setting the thumbnail to download and display: {0}", thumb_file_path);

            // Only absolute, well-formed URIs are loaded; a relative path, empty or null value
            // returns null and no thumbnail is shown.
            if (Uri.IsWellFormedUriString(thumb_file_path, UriKind.Absolute))
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(thumb_file_path, UriKind.Absolute);
                bitmap.EndInit();

                return bitmap;
            }

            return null;
        }

        /// <summary>
        /// Runs on the boot thread; a 200 response sets MachineName for LoadApp, and any other code
        /// stops the boot there.
        /// </summary>
        private bool GetMachineStatus()
        {
            RestClient client = new RestClient(ConfigurationService.ApiEndpoint);

            log.DebugFormat("API Endpoint is: {0}", ConfigurationService.ApiEndpoint);

            RestRequest request = GenerateApiRequest("status/machine", Method.GET);

            IRestResponse<MachineStatus> response = client.Execute<MachineStatus>(request);

            log.DebugFormat("Response from machine status: {0}", response.StatusCode);

            if (ReturnNumericStatusCode(response.StatusCode) == 200)
            {
                MachineName = response.Data.name;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Called once from LoadApp; calling it again would add duplicate handlers and send each
        /// login twice.
        /// </summary>
        private void AttachEvents()
        {
            // Make things visible
            LoginDisplay.Visibility = Visibility.Visible;

            // Add events to buttons
            PinLoginField.KeyDown += OnLoginDownHandler;
            LoginButton.Click += LoginButton_Click;
            LogoutButton.Click += LogoutButton_Click;

            // select the field so it's focused
            PinLoginField.Focus();
        }

        /// <summary>
        /// Also called once from LoadApp; the scan field and button stay unusable until these
        /// handlers are attached.
        /// </summary>
        private void AttachLoadEvents()
        {
            // Add events to buttons
            JobIdField.KeyDown += OnJobEnterHandler;
            JobLoadButton.Click += JobLoadButton_Click;

            // select the field so it's focused
            JobIdField.Focus();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            AttemptLogin(PinLoginField.Text);
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            LogoutEmployee();
        }

        private void JobLoadButton_Click(object sender, RoutedEventArgs e)
        {
            InitJobDataRequest(JobIdField.Text);
        }

        /// <summary>
        /// Only Return submits; every other key goes to the PIN field as normal.
        /// </summary>
        private void OnLoginDownHandler(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                AttemptLogin(PinLoginField.Text);
            }
        }

        private void OnJobEnterHandler(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                InitJobDataRequest(JobIdField.Text);
            }
        }

        /// <summary>
        /// Logged-out layout: the login form is shown and the operator, count and scan areas
        /// collapse, while the machine name stays visible.
        /// </summary>
        private void HideActionButtons()
        {
            // Show the login form
            LoginDisplay.Visibility = Visibility.Visible;

            // Hide all other areas unless logged in
            OperatorDisplay.Visibility = Visibility.Collapsed;
            JobCountDisplay.Visibility = Visibility.Collapsed;
            JobScanDisplay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// JobCountDisplay is left as it is here, so a count area collapsed by HideActionButtons
        /// stays collapsed after login.
        /// </summary>
        private void ShowActionButtons()
        {
            // Hide the login form
            LoginDisplay.Visibility = Visibility.Collapsed;

            // Enable all other areas unless logged in
            OperatorDisplay.Visibility = Visibility.Visible;

            JobScanDisplay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Lockdown layout: unlike HideActionButtons it also hides the login form and the machine
        /// name, so nothing is left to use.
        /// </summary>
        private void HideAllButtons()
        {
            // Hide the login form
            LoginDisplay.Visibility = Visibility.Collapsed;

            // Hide all other areas unless logged in
            OperatorDisplay.Visibility = Visibility.Collapsed;
            JobCountDisplay.Visibility = Visibility.Collapsed;
            JobScanDisplay.Visibility = Visibility.Collapsed;
            MachineDisplay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs synchronously on the UI thread from the click or Return handlers; a blank or
        /// whitespace PIN is refused before any request is sent.
        /// </summary>
        private bool AttemptLogin(string access_pin)
        {
            if (!string.IsNullOrWhiteSpace(access_pin))
            {
                RestClient client = new RestClient(ConfigurationService.ApiEndpoint);
                RestRequest request = new RestRequest("employees/login", Method.POST);
                request.AddHeader("Authorization", $"Token token={ApiKey}");
                request.AddParameter("access_pin", access_pin);
                IRestResponse<EmployeeLogin> response = client.Execute<EmployeeLogin>(request);

                // Both checks are needed: a 200 response whose employee_id is 0 or less is treated
                // as an invalid PIN.
                if (ReturnNumericStatusCode(response.StatusCode) == 200 && response.Data.employee_id > 0)
                {
                    OperatorName = response.Data.employee_name;
                    OperatorId = response.Data.employee_id;
                    // The PIN is cleared from the field once it has been accepted.
                    PinLoginField.Text = "";

                    LoginEmployee();

                    return true;
                }
                else
                {
                    Dispatcher.Invoke(new Action(() => DisplayStatusMessage("Employee pin number invalid. Please try again")));
                    return false;
                }
            }
            else
            {
                Dispatcher.Invoke(new Action(() => DisplayStatusMessage("Employee pin number blank. Please try again")));
                return false;
            }
        }

        /// <summary>
        /// Runs on the UI thread through StartApp's Dispatcher.Invoke; "Not Found" stands in the
        /// operator name area as the lockdown marker.
        /// </summary>
        private void LockDownApp(string lock_reason)
        {
            // Update the status
            DisplayOperatorName("Not Found");

            // Update the status
            DisplayStatusMessage(lock_reason);

            // Hide all buttons
            HideActionButtons();
        }

        /// <summary>
        /// A null path gives a null id, and CompleteJobLoad then skips the file move and the
        /// activity report; a name with no underscore, such as "12345.png", gives "12345".
        /// </summary>
        private string GetJobIdFromFilePath(string filePath)
        {
            string job_id = Path.GetFileNameWithoutExtension(filePath);
            if (job_id != null)
            {
                int j = job_id.LastIndexOf("_");
                if (j > 0)
                {
                    job_id = job_id.Substring(0, j);
                }
                job_id = job_id.Split('_').FirstOrDefault();
            }
            
            return job_id;
        }

        private void ClearField(TextBox textBox)
        {
            textBox.Text = "";
        }

        private void ClearAndFocusField(TextBox textBox)
        {
            ClearField(textBox);
            textBox.Focus();
        }
        /// <summary>
        /// Entry point for both the scan field's Return key and the load button; the id is cleaned,
        /// checked against JobReady, and routed to the bulk or the single-job path.
        /// </summary>
        private async void InitJobDataRequest(string job_id)
        {
            // Every character other than an ASCII letter or digit is removed, so " l-00042 "
            // becomes "l00042".
            string clean_job_id = Regex.Replace(job_id, "[^a-zA-Z0-9]", "");

            log.DebugFormat("Starting job request for job: {0}", job_id);
            // Shown before the JobReady check, so a scan made while a load is running still
            // reports its cleaned id.
            Dispatcher.Invoke(new Action(() => DisplayStatusMessage($"Label ID clean is {clean_job_id}.")));

            if (!String.IsNullOrWhiteSpace(clean_job_id) && JobReady == true && clean_job_id.StartsWith("L", StringComparison.OrdinalIgnoreCase))
            {
                // Bulk ids are upper-cased, so the "l00042" above is sent as "L00042".
                await InitBulkOrderRequest(clean_job_id.ToUpper());
            }
            else if (!String.IsNullOrWhiteSpace(clean_job_id) && JobReady == true)
            {
                log.DebugFormat("Job id is not null and job ready.");
                // Entry is disabled and the timer started before the job fetch, so a slow fetch
                // counts toward the interval.
                DisableJobEntry();

                // The fetch is synchronous on the UI thread; a null result fails the scan at the
                // else branch below.
                CurrentJob = GetJobDataJson(clean_job_id);

                if (CurrentJob != null)
                {
                    // The job is held here, since the reset timer may clear CurrentJob, or a new
                    // scan replace it, while its files download.
                    Job job = CurrentJob;
                    // The query string is dropped and the last path segment becomes the file name,
                    // so "a/b/ABC_1.png?v=2" gives "ABC_1.png".
                    string art_path = CurrentJob.artwork_file_path.Split('?')[0];
                    string ksf_file_name = art_path.Split('/').Last<string>();

                    string temp_path = !string.IsNullOrWhiteSpace(ConfigurationService.PrinterTempPath) ? ConfigurationService.PrinterTempPath : "C:/tmp/art";

                    if (IxnoVan.Services.ConfigurationService.PreRipCheck == true)
                    {
                        Dispatcher.Invoke(new Action(() => DisplayStatusMessage($"Pre-rip check enabled, fetching RIP files for job: {CurrentJob.file_name}.")));

                        // Fetch the RIP files in the background, falling back to the artwork
                        // file when none are found, then complete the job load.
                        _ = Task.Run(async () =>
                        {
                            bool filesLoaded = false;
                            try
                            {
                                RipFileService ripFileService = new RipFileService();
                                // int.Parse throws on a non-numeric job number. The catch below
                                // reports that throw, and finally fails the load.
                                int job_num = int.Parse(job.job_number);

                                // Each RIP file for the job number lands in the temp folder; the
                                // returned count decides whether the artwork fallback runs.
                                int downloadedCount = await ripFileService.DownloadAllRipFiles(job_num, temp_path);

                                bool artworkLoaded = false;

                                if (downloadedCount == 0)
                                {
                                    artworkLoaded = await DownloadKornitArtwork(job.kornit_file_name, job.artwork_file_path, temp_path);
                                }

                                // True when at least one RIP file arrived or the artwork fallback
                                // produced its file.
                                filesLoaded = downloadedCount > 0 || artworkLoaded;

                                Dispatcher.Invoke(new Action(() =>
                                {
                                    if (downloadedCount > 0)
                                    {
                                        DisplayStatusMessage($"Downloaded {downloadedCount} RIP file(s) for job: {job.file_name}.");
                                    }
                                    else if (artworkLoaded)
                                    {
                                        DisplayStatusMessage($"No RIP files found for job: {job.file_name}. Loaded the artwork file instead.");
                                    }
                                    else
                                    {
                                        DisplayStatusMessage($"No RIP files or artwork found for job: {job.file_name}.");
                                    }
                                }));
                            }
                            catch (Exception ripEx)
                            {
                                log.ErrorFormat("Error fetching RIP files: {0}", ripEx);
                                Dispatcher.Invoke(new Action(() => DisplayStatusMessage($"Error fetching RIP files for job: {job.file_name}.")));
                            }
                            finally
                            {
                                // Runs after success or any exception; after a throw filesLoaded
                                // is still false, so a job that is still current is reset and
                                // entry re-enabled.
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    // A load that the reset timer already ended is left alone.
                                    if (CurrentJob == job && filesLoaded)
                                    {
                                        CompleteJobLoad();
                                    }
                                    else if (CurrentJob == job)
                                    {
                                        // Nothing reached the temp folder, so the job is not marked printed.
                                        ResetCurrentJob();
                                        EnableJobEntry();
                                    }
                                }));
                            }
                        });
                    }
                    else
                    {
                        string download_to_path;
                        // In this mode the KSF offsets go into the artwork file name and no KSF
                        // file is copied.
                        if (IxnoVan.Services.ConfigurationService.UseKornitStructuredFileName == true)
                        {
                            string fileName = ApplyKsfOffsets(CurrentJob.kornit_file_name, ksf_file_name);
                            // The file name is joined to the temp folder with a backslash; Windows
                            // also accepts the forward slashes in the default "C:/tmp/art".
                            download_to_path = string.Format(@"{0}\{1}", temp_path, fileName);


                            log.DebugFormat("Job loaded, artwork file path: {0}", download_to_path);

                            // The await resumes on the UI thread, so the checks and
                            // CompleteJobLoad after it can touch controls.
                            await DownloadFileToHotFolder(download_to_path, CurrentJob.artwork_file_path);

                            // The timer or a newer scan replaced CurrentJob during the download,
                            // so this load ends without any message or file move.
                            if (CurrentJob != job)
                            {
                                return;
                            }

                            // Check file for debug
                            if (File.Exists(download_to_path))
                            {
                                log.DebugFormat("File downloaded to path: {0}", download_to_path);

                                CompleteJobLoad();
                            }
                            else
                            {
                                CurrentJobFailed("Could not send data to Kornit to print.");
                                Dispatcher.Invoke(new Action(() => DisplayStatusMessage($"Could not send data to Kornit to process.")));
                            }
                        }
                        else
                        {
                            // In this mode the artwork keeps its URL name and the matching KSF
                            // from the lookup folder is copied beside it.
                            download_to_path = string.Format(@"{0}\{1}", temp_path, ksf_file_name);

                            log.DebugFormat("Job loaded, artwork file path: {0}", art_path);

                            await DownloadFileToHotFolder(download_to_path, CurrentJob.artwork_file_path);

                            if (CurrentJob != job)
                            {
                                return;
                            }

                            // Check file for debug
                            if (File.Exists(download_to_path))
                            {
                                log.DebugFormat("File downloaded to path: {0}", download_to_path);

                                // The KSF is matched on the artwork name with its extension
                                // changed to .ksf.
                                string ksf_path = GetRelatedKsfFile(ksf_file_name);

                                if (ksf_path != null)
                                {
                                    string local_ksf_path = string.Format(@"{0}\{1}", temp_path, Path.GetFileName(ksf_path));
                                    log.DebugFormat("Copying ksf file to attach to art: {0}", local_ksf_path);
                                    // Overwrite is on, so scanning the same job again replaces the
                                    // earlier KSF copy.
                                    File.Copy(ksf_path, local_ksf_path, true);
                                    CompleteJobLoad();
                                }
                                else
                                {
                                    CurrentJobFailed("Could not send data to Kornit to print.");
                                    Dispatcher.Invoke(new Action(() => DisplayStatusMessage($"Could not send data to Kornit to process.")));
                                }
                            }
                            else
                            {
                                CurrentJobFailed("Could not send data to Kornit to print.");
                            }
                        }

                    }
                }
                else
                {
                    CurrentJobFailed("Job data could not be retrieved from Ralratia.");
                }
            }
        }

        /// <summary>
        /// Loads a bulk order stock label: fetches the print groups, fetches all RIP files per
        /// job for each group (falling back to the artwork), and copies each group's files
        /// into the printer hot folder.
        /// </summary>
        private async Task InitBulkOrderRequest(string barcode)
        {
            // The bulk path disables entry without starting the reset timer and never sets
            // CurrentJob, so only its own EnableJobEntry calls open entry again.
            JobReady = false;
            JobIdField.IsEnabled = false;
            JobLoadButton.IsEnabled = false;

            DisplayStatusMessage($"Loading bulk order stock label {barcode}.");

            string error_message = null;
            // The bulk fetch blocks, so it runs on a pool thread; error_message is written through
            // the out parameter and read only after the await.
            BulkOrderPrintGroups bulk_order = await Task.Run(() =>
            {
                JobLoader loader = new JobLoader();
                BulkOrderPrintGroups result = loader.FetchBulkOrderPrintGroups(barcode, out error_message);
                return result;
            });

            if (bulk_order == null || bulk_order.print_groups == null || bulk_order.print_groups.Count == 0)
            {
                // A message from the loader is shown when there is one; a null result, a missing
                // list or an empty list otherwise gives the generic text.
                CurrentJobFailed(error_message ?? $"No print files found for order stock label {barcode}.");
                return;
            }

            string temp_path = !string.IsNullOrWhiteSpace(ConfigurationService.PrinterTempPath) ? ConfigurationService.PrinterTempPath : "C:/tmp/art";

            List<int> missing_job_ids = new List<int>();
            int loaded_jobs = 0;
            int group_number = 0;

            foreach (BulkPrintGroup print_group in bulk_order.print_groups)
            {
                group_number++;
                // Shows progress per group, such as "print 2 of 3", counting from 1.
                DisplayStatusMessage($"{bulk_order.order_stock_label_id}: loading {print_group.pass} print {group_number} of {bulk_order.print_groups.Count} - {print_group.print_location} x {print_group.quantity}.");

                List<int> loaded_job_ids = new List<int>();
                // With the RIP check off, every job in the group depends on the group's single
                // artwork file.
                List<int> jobs_needing_artwork = print_group.job_ids;

                if (ConfigurationService.PreRipCheck == true)
                {
                    RipFileService rip_file_service = new RipFileService();

                    // RIP files are fetched per job, not per group.
                    foreach (int job_id in print_group.job_ids)
                    {
                        // Jobs are downloaded one at a time, and a job counts as loaded when at
                        // least one of its RIP files arrived.
                        int downloaded_count = await rip_file_service.DownloadAllRipFiles(job_id, temp_path);

                        if (downloaded_count > 0)
                        {
                            loaded_job_ids.Add(job_id);
                        }
                    }

                    // Jobs without RIP files fall back to the group's artwork.
                    jobs_needing_artwork = print_group.job_ids.Except(loaded_job_ids).ToList();
                }

                if (jobs_needing_artwork.Count > 0)
                {
                    // One artwork file per group, named with the number of jobs it covers.
                    string kornit_file_name = KornitFileNameWithQuantity(print_group.kornit_file_name, jobs_needing_artwork.Count);

                    bool artwork_downloaded = await DownloadKornitArtwork(kornit_file_name, print_group.artwork_file_path, temp_path);

                    if (artwork_downloaded == true)
                    {
                        // When the artwork download fails, the jobs that needed it are not added
                        // and end up in the missing list.
                        loaded_job_ids.AddRange(jobs_needing_artwork);
                    }
                }

                // Everything in the temp folder is moved after each group, so each group's files
                // reach the printer before the next group starts downloading. Files that could not
                // be moved leave the group's jobs missing.
                if (!CopyTempFilesToHotFolder())
                {
                    // Clearing the list marks every job of this group as missing and keeps any of
                    // them from being reported printed.
                    loaded_job_ids.Clear();
                }

                // Missing jobs are those in the group but not in the loaded list, so with 11 and
                // 13 loaded and 12 not, 12 is added.
                missing_job_ids.AddRange(print_group.job_ids.Except(loaded_job_ids));
                loaded_jobs += loaded_job_ids.Count;

                foreach (int job_id in loaded_job_ids)
                {
                    // Each report runs on a pool thread, one after another; its success message
                    // reaches the window through SetJobActivity's Dispatcher.Invoke.
                    await Task.Run(() => SetJobActivity(job_id.ToString(), "scanned"));
                }

                // The group's thumbnail is shown whether or not its files loaded.
                BitmapImage thumb_image = GetBitmapFromThumbURL(print_group.thumbnail_file_path);

                if (thumb_image != null)
                {
                    AddToThumbnailDisplay(thumb_image);
                }
            }

            // Runs after every group, so entry reopens only when the whole order has been
            // processed.
            EnableJobEntry();

            if (missing_job_ids.Count > 0)
            {
                // Names the ids with no print files so they can be set aside, for example "loaded
                // 4 job(s). No print files for job(s) 12".
                DisplayStatusMessage($"{bulk_order.order_stock_label_id}: loaded {loaded_jobs} job(s). No print files for job(s) {string.Join(", ", missing_job_ids)}; set those aside.");
            }
            else
            {
                DisplayStatusMessage($"{bulk_order.order_stock_label_id}: loaded all {loaded_jobs} job(s) in {bulk_order.print_groups.Count} file group(s). Ready for next scan.");
            }
        }

        /// <summary>
        /// Downloads one Kornit artwork print into the temp folder, applying the X/Y offsets
        /// from any related KSF file to the file name.
        /// </summary>
        private async Task<bool> DownloadKornitArtwork(string kornit_file_name, string artwork_file_path, string temp_path)
        {
            // The KSF lookup uses the artwork URL's file name, while the saved file takes the
            // given name with its offsets applied.
            string art_path = artwork_file_path.Split('?')[0];
            string ksf_file_name = art_path.Split('/').Last<string>();

            string file_name = ApplyKsfOffsets(kornit_file_name, ksf_file_name);
            string download_to_path = string.Format(@"{0}\{1}", temp_path, file_name);

            await DownloadFileToHotFolder(download_to_path, artwork_file_path);

            // Success is judged by the file existing, because the download step swallows web
            // errors.
            return File.Exists(download_to_path);
        }

        /// <summary>
        /// Rewrites the quantity component (the 4th underscore-separated group of a
        /// PRODUCT_Placement_STYLE_Qty_X_Y.png name) with the given quantity.
        /// </summary>
        private string KornitFileNameWithQuantity(string kornit_file_name, int quantity)
        {
            // "SHIRT_Front_BLK_1_0_0.png" with quantity 2 becomes "SHIRT_Front_BLK_2_0_0.png"; the
            // extension is split off first so it is kept.
            string ext = Path.GetExtension(kornit_file_name);
            string[] parts = kornit_file_name.Substring(0, kornit_file_name.Length - ext.Length).Split('_');

            // Names with fewer than six underscore parts are returned unchanged.
            if (parts.Length < 6)
            {
                return kornit_file_name;
            }

            parts[3] = quantity.ToString();

            return string.Join("_", parts) + ext;
        }

        private string ApplyKsfOffsets(string file_name, string ksf_file_name)
        {
            // Without a KSF in the lookup folder, the name is returned unchanged.
            string ksf_path = GetRelatedKsfFile(ksf_file_name);

            if (ksf_path == null)
            {
                return file_name;
            }

            string ext = Path.GetExtension(file_name);
            string base_name = file_name.Substring(0, file_name.Length - ext.Length);

            var xml = XElement.Load(ksf_path);

            // The casts need XCenter and YOffsetMM elements under the root; a missing element
            // makes the cast throw. XCenter true gives an X part of -1.
            double x_val = (bool)xml.Element("XCenter") ? -1 : 0;
            double y_val = (double)xml.Element("YOffsetMM");

            if (x_val == 0)
            {
                // When XCenter is false, XOffsetMM supplies X; an XOffsetMM of 0 also lands here
                // and gives 0.
                x_val = (double)xml.Element("XOffsetMM");
            }

            // With XCenter false, XOffsetMM 12.5 and YOffsetMM 30, "SHIRT_Front_BLK_1_0_0.png"
            // becomes "SHIRT_Front_BLK_1_12.5_30.png".
            string[] parts = base_name.Split('_');
            if (parts.Length > 5)
            {
                // The invariant culture keeps "12.5" on a machine with a comma decimal separator.
                parts[4] = x_val.ToString(System.Globalization.CultureInfo.InvariantCulture);
                parts[5] = y_val.ToString(System.Globalization.CultureInfo.InvariantCulture);

                return $"{string.Join("_", parts)}{ext}";
            }
            else
            {
                log.Error($"Filename does not contain the correct number of parts to append the XOffsetMM and YOffsetMM values: {base_name}");
            }

            return file_name;
        }

        private string GetRelatedKsfFile(string file_name)
        {
            // The extension is swapped, so "ABC_1.png" is looked up as "ABC_1.ksf" in the lookup
            // folder.
            string ksf_file_name = $"{Path.GetFileNameWithoutExtension(file_name)}.ksf";

            string src_path = string.Format(@"{0}\{1}", ConfigurationService.NasLookupPath, ksf_file_name);

            log.DebugFormat("Looking for ksf file to attach to art: {0}", ksf_file_name);
            log.DebugFormat("Looking for ksf path to attach to art: {0}", src_path);

            // Returns the full lookup path when the file exists, and null otherwise.
            if (File.Exists(src_path))
            {
                return src_path;
            }
            else
            {
                log.DebugFormat("Could not find ksf file to attach to art: {0}", ksf_file_name);
            }

            return null;
        }

        /// <summary>
        /// Writes to whatever path it is given, which the callers point at the temp folder; the
        /// returned task always yields that path, whether or not the download worked.
        /// </summary>
        private Task<string> DownloadFileToHotFolder(string LocalDestination, string FileUrl)
        {
            return Task.Run(() =>
            {
                // Dispatcher.Invoke holds this pool thread until the UI thread has shown the URL.
                Dispatcher.Invoke(new Action(() => DisplayStatusMessage($"Downloading file url: {FileUrl}")));

                // Only used in the log line below.
                string destinationWithoutExtension = HttpUtility.UrlDecode(Path.GetFileNameWithoutExtension(FileUrl));

                log.DebugFormat("File without extension from url is: {0}", destinationWithoutExtension);

                using (WebClient client = new WebClient())
                {
                    try
                    {
                        // A WebException is logged and swallowed; any other exception type ends
                        // the task with that exception.
                        client.DownloadFile(FileUrl, LocalDestination);

                        return LocalDestination;
                    }
                    catch (WebException ex)
                    {
                        log.DebugFormat("Could not download file: {0}", ex);

                        return LocalDestination;
                    }
                }
            });
        }

        /// <summary>
        /// Wraps the loader's synchronous fetch; a null job is passed back as null and logged
        /// nowhere.
        /// </summary>
        private Job GetJobDataJson(string job_id)
        {
            log.DebugFormat("Fetching job id: {0}", job_id);

            JobLoader job_loader = new JobLoader();
            Job job_data = job_loader.FetchJob(job_id);

            if (job_data != null)
            {
                log.DebugFormat("Received job from job loader?: {0}", job_data.job_number);

                log.DebugFormat("Job loaded, adding to work list: {0}", job_data.artwork_file_path);
                log.DebugFormat("Job loaded, account id is: {0}", job_data.account_id);

                return job_data;
            }

            return null;
        }

        /// <summary>
        /// Must run on the UI thread; every message is logged, but a blank one leaves the current
        /// text on screen.
        /// </summary>
        private void DisplayStatusMessage(string status_message)
        {
            log.DebugFormat(status_message);

            if (!String.IsNullOrWhiteSpace(status_message))
            {
                StatusMessageText.Text = status_message;
            }
        }

        /// <summary>
        /// A blank name leaves the previous operator name showing.
        /// </summary>
        private void DisplayOperatorName(string operator_name)
        {
            if (!String.IsNullOrWhiteSpace(operator_name))
            {
                OperatorNameTextBlock.Text = operator_name;
            }
        }

        private void DisplayMachineName(string machine_name)
        {
            if (!String.IsNullOrWhiteSpace(machine_name))
            {
                MachineNameTextBlock.Text = machine_name;
            }
        }

        /// <summary>
        /// Moves every file in the temp folder, not only the current job's, and the first error
        /// stops the loop and returns false.
        /// </summary>
        private bool CopyTempFilesToHotFolder()
        {
            try
            {
                // This reads PrinterTempPath directly, without the "C:/tmp/art" fallback the
                // callers use. If that setting is empty, the call throws and the catch below
                // reports the failure to the caller.
                var files = Directory.GetFiles(ConfigurationService.PrinterTempPath);

                foreach (var file in files)
                {
                    string dst_path = string.Format(@"{0}\{1}", printer_hot_folder_path, Path.GetFileName(file));
                    log.DebugFormat("Copying file from temp to hot folder: {0} to {1}", file, dst_path);

                    // Copying before deleting keeps the file in the temp folder when the copy
                    // fails; an existing file of the same name in the hot folder is replaced.
                    File.Copy(file, dst_path, overwrite: true);
                    File.Delete(file);
                }

                return true;
            } 
            catch (Exception ex)
            {
                log.DebugFormat("Could not copy files from temp to hot folder: {0}", ex);

                return false;
            }
        }

        /// <summary>
        /// Sends a PUT that marks the job printed by the logged-in operator; a failed response or a
        /// WebException is only logged, and the load is not undone.
        /// </summary>
        private void SetJobActivity(string job_id, string activity_type)
        {
            try
            {
                RestClient client = new RestClient(ConfigurationService.ApiEndpoint);
                RestRequest request = new RestRequest($"print_jobs/{job_id}/file_printed", Method.PUT);
                request.AddHeader("Authorization", $"Token token={ApiKey}");
                // Sends the current OperatorId, which is 0 after a logout.
                request.AddParameter("employee_id", OperatorId);

                // really simple, just try to set the job as scanned then move on
                IRestResponse response = client.Execute(request);

                log.DebugFormat("Response from the activity: {0}", response.Content);

                if (ReturnNumericStatusCode(response.StatusCode) == 200)
                {
                    // Goes through the dispatcher because the bulk path calls this method on a
                    // pool thread.
                    Dispatcher.Invoke(new Action(() => DisplayStatusMessage("Job was updated in the workflow system.")));
                }
                else
                {
                    log.DebugFormat("Job could not be updated in the workflow system.");
                }
            } 
            catch(WebException ex)
            {
                log.DebugFormat($"Job could not be updated in the workflow system: {ex}.");
            }
        }

        private int ReturnNumericStatusCode(HttpStatusCode status_code)
        {
            // The enum value is the HTTP code, so HttpStatusCode.OK gives 200.
            return (int)status_code;
        }

        /// <summary>
        /// Builds a request that carries the machine token header, for the status and logout calls.
        /// </summary>
        private RestRequest GenerateApiRequest(string api_name, Method api_method)
        {
            RestRequest request = new RestRequest(api_name, api_method);

            request.AddHeader("Authorization", $"Token token={ApiKey}");

            return request;
        }
    }
}
