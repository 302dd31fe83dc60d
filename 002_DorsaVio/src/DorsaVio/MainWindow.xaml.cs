/*
 * Runs a print-station window that links a REST job API to a RIP server reached over HTTP. Startup
 * checks the machine token, PIN login builds the polling timers, and a batch, job or order id
 * becomes a GangQueue of sheets whose current cycle is downloaded to a hot folder and submitted as
 * XML. The jobQueryInterval tick then watches queue status, requests and submits a nest layout,
 * and calls CompleteJobLoad, which validates counts and starts the next cycle or reopens entry.
 * Load state is shared by UI handlers and timer threads, and timer-thread code updates controls
 * through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Timers;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using Newtonsoft.Json;
using RestSharp;
using log4net;
using System.Reflection;
using System.Net;
using Microsoft.Win32;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Security;
using System.Web;
using Models;
using Services;
using System.Threading;

namespace DorsaVio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Polls RIP queue status through QueryQueue, which stops it on each tick and restarts it
        /// only on the branches that keep waiting.
        /// </summary>
        private static System.Timers.Timer jobQueryInterval;
        /// <summary>
        /// Started together with jobQueryInterval; on a tick TimeOutCurrentJob fails the load if
        /// the RIP queue reports no items by then, and otherwise restarts it.
        /// </summary>
        private static System.Timers.Timer jobFailTimeOut;
        /// <summary>
        /// Drives CheckCutterForJobs on the cutter print unit; CompleteJobLoad starts it, and it
        /// stays stopped after it has sent print commands.
        /// </summary>
        private static System.Timers.Timer fileCheckInterval;
        private string ApiKey { get; set; }
        private string MachineName { get; set; }
        private string OperatorName { get; set; }
        private int OperatorId { get; set; }
        private int OrderId { get; set; }
        /// <summary>
        /// Holds "batch", "job" or "order" as set by the Init*DataRequest methods, or null after
        /// CurrentJobFailed; it picks the QR content, the height posting branch and the cycle
        /// grouping passed to PrintCycleService.
        /// </summary>
        private string CurrentWorkType { get; set; }
        /// <summary>
        /// True for order loads and for batches with print_by_order set; it puts the bare order id
        /// in the QR code ahead of any batch rule.
        /// </summary>
        private bool PrintByOrder { get; set; }
        /// <summary>
        /// Pending sheets for the loaded work; the head sheet belongs to the cycle now in the RIP,
        /// and null means no load is active.
        /// </summary>
        private Queue<GangSheet> GangQueue { get; set; }
        private Batch CurrentBatch { get; set; }
        /// <summary>
        /// Expected design total for the whole load, set once in ProcessGangQueue from
        /// GangQueue.Count and compared with BatchConfirmedDesignCount on the last cycle.
        /// </summary>
        private int BatchExpectedDesignCount { get; set; }
        /// <summary>
        /// Running sum of design items counted in the print queue after each cycle.
        /// </summary>
        private int BatchConfirmedDesignCount { get; set; }
        /// <summary>
        /// Planned cycle count from ComputeTotalCycles; BatchCompletedCycles rises by one per
        /// validation call, and the two together mark the last cycle.
        /// </summary>
        private int BatchTotalCycles { get; set; }
        private int BatchCompletedCycles { get; set; }
        private List<string> jobsScanned = new List<string>();
        /// <summary>
        /// Gate for job and order loads: DisableJobEntry clears it once a submission succeeds and
        /// EnableJobEntry sets it again; batch loads do not check it.
        /// </summary>
        private bool JobReady = true;

        public MainWindow()
        {
            InitializeComponent();
            // The title shows the executing assembly's version number.
            this.Title = string.Format("Ralratia Print - Wasatch v{0}", getRunningVersion());
            /*Below we run a separate thread.  This is so the main GUI can still load and then be updated during the startup process*/
            ThreadPool.QueueUserWorkItem(new WaitCallback(StartApp));
        }

        private Version getRunningVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void SetTimers()
        {
            log.DebugFormat("Timers SET.");
            // The three settings are millisecond intervals held as strings; int.Parse throws on a
            // blank or non-numeric value, so a bad setting raises out of LoginEmployee.
            var jobQueryIntervalSetting = int.Parse(ConfigurationService.JobQueryTimeInterval);
            var jobFailTimeOutSetting = int.Parse(ConfigurationService.JobFailTimeout);
            var fileCheckIntervalSetting = int.Parse(ConfigurationService.FileCheckInterval);
            // Timers are created here but not started; StartJobQuery and StartCutJobQuery start
            // them later, and each new timer gets its handler wired once.
            jobQueryInterval = new System.Timers.Timer(jobQueryIntervalSetting);
            jobFailTimeOut = new System.Timers.Timer(jobFailTimeOutSetting);
            fileCheckInterval = new System.Timers.Timer(fileCheckIntervalSetting);
            jobQueryInterval.Elapsed += QueryQueue;
            jobFailTimeOut.Elapsed += TimeOutCurrentJob;
            fileCheckInterval.Elapsed += CheckCutterForJobs;
            // AutoReset keeps ticks coming, but QueryQueue and CheckCutterForJobs stop their timer
            // on entry so a slow round of HTTP calls is not re-entered by the next tick.
            jobQueryInterval.AutoReset = true;
            fileCheckInterval.AutoReset = true;
        }

        private void DestroyAllTimers()
        {
            log.DebugFormat("Timers DESTROYED.");
            // Null checks cover closing or logging out before any login has run SetTimers.
            if (jobQueryInterval != null)
            {
                jobQueryInterval.Dispose();
            }
            if (jobFailTimeOut != null)
            {
                jobFailTimeOut.Dispose();
            }
            if (fileCheckInterval != null)
            {
                fileCheckInterval.Dispose();
            }
        }

        private void StopAllTimers()
        {
            log.DebugFormat("Timers STOPPED.");
            if (jobQueryInterval != null)
            {
                jobQueryInterval.Stop();
            }
            if (jobFailTimeOut != null)
            {
                jobFailTimeOut.Stop();
            }
            if (fileCheckInterval != null)
            {
                fileCheckInterval.Stop();
            }
        }

        private void StartJobQuery()
        {
            log.DebugFormat("Timer for JOB QUERY STARTED.");
            if (jobQueryInterval != null)
            {
                // The fail timeout starts at the same moment as polling, so its interval bounds
                // how long a submitted cycle runs before TimeOutCurrentJob looks at it.
                jobQueryInterval.Start();
            }
            if (jobFailTimeOut != null)
            {
                jobFailTimeOut.Start();
            }
        }

        private void StopJobQuery()
        {
            log.DebugFormat("Timer for JOB QUERY STOPPED.");
            if (jobQueryInterval != null)
            {
                jobQueryInterval.Stop();
            }
            if (jobFailTimeOut != null)
            {
                jobFailTimeOut.Stop();
            }
        }

        private void StartBulkFileWatcher()
        {
            BulkFileWatcher bulkFileWatcher = new BulkFileWatcher();
            // Started once from LoadApp; the instance is not kept on the window.
            bulkFileWatcher.Start();
        }

        private void StartCutJobQuery()
        {
            log.DebugFormat("Starting check for cut files after layout printed.");
            fileCheckInterval.Start();
        }

        /*Just clean up any timers on the close of the application*/
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Disposing stops all three timers so no further ticks are raised after the window
            // closes.
            DestroyAllTimers();
        }

        /*We want the basic system up without being locked, so people can update things if needed, listen for the movement of printer files and call back function with data when pressing load or some other interaction*/
        private void StartApp(object state)
        {
            /*First Load App Token and Machine Name*/
            ApiKey = ConfigurationService.MachineToken;
            // Both a configured token and a 200 from status/machine are required; GetMachineStatus
            // also fills MachineName, which the next line displays.
            if (ApiKey != null && GetMachineStatus())
            {
                /*Display Machine Name before Authenticated*/
                this.Dispatcher.Invoke(() => DisplayMachineName(MachineName));
                // LoadApp runs on this pool thread too and marshals each UI step itself.
                LoadApp();
            }
            else
            {
                // Without a token or machine record no input handlers are attached, and
                // HideAllButtons also hides the machine panel that LockDownApp leaves visible.
                this.Dispatcher.Invoke(() => LockDownApp("Error. Couldn't find the machine configuration settings to boot. Please speak to a supervisor."));
                this.Dispatcher.Invoke(() => HideAllButtons());
            }
        }

        /*If the machine authenticates and app token is ok load all the listeners and start button clicking*/
        private void LoadApp()
        {
            // Login and load handlers are attached before anyone logs in, while the timers are
            // created only later in LoginEmployee.
            this.Dispatcher.Invoke(() => DisplayStatusMessage("Please login with your employee access PIN to start loading jobs."));
            this.Dispatcher.Invoke(() => AttachEvents());
            this.Dispatcher.Invoke(() => AttachLoadEvents());
            StartBulkFileWatcher();
        }

        private void LoginEmployee()
        {
            // LoginEmployee runs on the UI thread from AttemptLogin, so these Dispatcher.Invoke
            // calls run inline.
            this.Dispatcher.Invoke(() => DisplayOperatorName(OperatorName));
            this.Dispatcher.Invoke(() => ShowActionButtons());
            this.Dispatcher.Invoke(() => DisplayStatusMessage("Successfully logged in. Please start scanning jobs to load the print queue."));
            // Timers are built here but stay stopped until a submission succeeds (StartJobQuery)
            // or a cycle completes (StartCutJobQuery).
            SetTimers();
            ClearAndFocusField(JobIdField); /*Positions cursor there for scanning job labels*/
        }

        private void LogoutEmployee()
        {
            var logoutClient = new RestClient(ConfigurationService.ApiEndpoint);
            // Uses the id stored by AttemptLogin; OperatorId is reset to 0 only after the API
            // confirms the logout, so a non-200 reply leaves the operator signed in locally.
            var request = GenerateApiRequest("employees/" + OperatorId.ToString() + "/logout", Method.POST);
            IRestResponse resp = logoutClient.Execute(request);
            if (ReturnNumericStatusCode(resp.StatusCode) == 200)
            {
                HideActionButtons();
                // Disposed timers are rebuilt by SetTimers on the next login.
                DestroyAllTimers();
                this.Dispatcher.Invoke(() => DisplayStatusMessage("Operator has been logged out. Please login to start printing."));
                OperatorId = 0;
                PinLoginField.Focus();
            }
            else
            {
                this.Dispatcher.Invoke(() => DisplayStatusMessage("Could not logout the employee. Please try again or restart the application."));
            }
        }

        private string CurrentPrintUnit()
        {
            // Timer callbacks call this off the UI thread, so the text box is read through
            // Dispatcher.Invoke; whitespace-only text counts as blank.
            string print_unit = "1"; /*Default to printer 1 on system*/
            this.Dispatcher.Invoke(() => print_unit = string.IsNullOrWhiteSpace(JobPrinterField.Text) ? "1" : JobPrinterField.Text);
            return print_unit;
        }

        private void QueryQueue(object source, ElapsedEventArgs e)
        {
            log.DebugFormat("Timer to check for job queue elapsed.");
            /*Stop timer if it's scheduled to keep hitting Wasatch*/
            jobQueryInterval.Stop();

            // Each helper sends its own xmlQueueStatus.dyn request, so one tick issues several
            // status reads. The layout steps run only when the RIP queue reports no items and the
            // print queue reports at least one; an unreachable server makes QueryWasatchRipQueue
            // false and polling simply continues.
            if (QueryWasatchRipQueue(this.CurrentPrintUnit()) && QueryWasatchPrintQueue(this.CurrentPrintUnit()))
            {
                log.DebugFormat("Rip queue is empty and print queue has items. Checking for layout in queue otherwise get layout.");
                // A layout with output 0 or 1 means one was already submitted for this cycle, so
                // no new layout is requested; output 1 is taken as ripping finished.
                if (QueryforLayout(this.CurrentPrintUnit(), 0) || QueryforLayout(this.CurrentPrintUnit(), 1))
                {
                    log.DebugFormat("Layout found in print queue.");
                    if (QueryforLayout(this.CurrentPrintUnit(), 1))
                    {
                        log.DebugFormat("Layout found with output true. Job is complete ripping.");
                        log.DebugFormat("Current job has completed ripping the layout.");
                        // CompleteJobLoad either starts the next cycle, which restarts polling
                        // through FetchOrderXml and StartJobQuery, or stops polling, so the timer
                        // is not restarted here.
                        CompleteJobLoad();
                    }
                    else
                    {
                        /*Let the job load notify timer defined items*/
                        log.DebugFormat("No completed layout found, restarting the query to check again.");
                        jobQueryInterval.Start();
                    }
                }
                else
                {
                    // No layout yet: ask the RIP server for a nest of the ripped designs, add the
                    // QR code and notes, and submit it back; later ticks then wait for that layout
                    // to show output 1.
                    XmlDocument layout_xml = GetLayoutFromWasatch(this.CurrentPrintUnit());
                    if(layout_xml != null && SubmitWasatchXml(layout_xml, this.CurrentPrintUnit()))
                    {
                        /*Let the job load notify timer defined items*/
                        jobQueryInterval.Start();
                    }
                    else
                    {
                        // A null layout (non-200 reply) or a failed submission ends the cycle
                        // through CurrentJobFailed, which still runs CompleteJobLoad.
                        CurrentJobFailed("Job submission to Wasatch failed.");
                    }
                }
            }
            else
            {
                // Still ripping, an empty print queue, or no readable status: keep polling.
                jobQueryInterval.Start();
            }
        }

        private void CheckCutterForJobs(object source, ElapsedEventArgs e)
        {
            /*Stop timer if it's scheduled to keep pinging queue*/
            fileCheckInterval.Stop();

            log.DebugFormat("Checking for cut jobs in print queue to print.");
            // GetItemsFromPrintQueue returns the indexes with output 0 on the cutter unit and,
            // when DeleteFromCutQueue is set, sends a DELETE for items already output; null means
            // the status read failed.
            var checkPrintQueueCutter = GetItemsFromPrintQueue(ConfigurationService.CutterPrintUnit, ConfigurationService.DeleteFromCutQueue);
            if (checkPrintQueueCutter != null && checkPrintQueueCutter.Count > 0)
            {
                log.DebugFormat("Jobs found in print queue for cutter. Sending print command for each to print and delete.");
                foreach(string index in checkPrintQueueCutter)
                {
                    XmlDocument printCommand = new XmlDocument();
                    // Each waiting index gets its own JOB command that prints one copy and deletes
                    // the item afterwards.
                    printCommand.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                                             "<WASATCH ACTION='JOB'>" +
                                             "<PRINTUNIT>" + ConfigurationService.CutterPrintUnit + "</PRINTUNIT>\r\n" +
                                             "\t<PRINTQUEUE>\r\n" +
                                             "\t\t<INDEX>" + index + "</INDEX>\r\n" +
                                             "\t\t<Copies>1</Copies><DELETEAFTERPRINT />\r\n" +
                                             "\t</PRINTQUEUE>" +
                                             "</WASATCH>");
                    Console.WriteLine(printCommand.ToString());
                    SubmitWasatchXml(printCommand, ConfigurationService.CutterPrintUnit);
                }
                // After print commands go out the timer stays stopped; polling resumes only when
                // CompleteJobLoad calls StartCutJobQuery again.
                fileCheckInterval.Stop();
            }
            else
            {
                fileCheckInterval.Start();
            }
        }

        private void TimeOutCurrentJob(object source, ElapsedEventArgs e)
        {
            // QueryWasatchRipQueue returns true when the RIP queue holds no items, so the negation
            // logs whether jobs remain; the load fails only once the queue is empty, and an
            // unreadable status counts as still processing.
            log.DebugFormat("Are there jobs in the rip queue?: " + !this.QueryWasatchRipQueue(this.CurrentPrintUnit()));
            if (this.QueryWasatchRipQueue(this.CurrentPrintUnit()))
            {
                CurrentJobFailed("Timer elapsed for this job and it has failed.");
                jobFailTimeOut.Stop();
            }
            else
            {
                log.DebugFormat("Failure timeout elapsed, but rip jobs are still processing, restarting timer.");
                jobFailTimeOut.Start();
            }
        }

        private void CurrentJobFailed(string error_message)
        {
            // Each Invoke is a separate synchronous hop to the UI thread; clearing work type,
            // batch and PrintByOrder first means CompleteJobLoad and PrintCycleService see a null
            // work type, no batch print type and PrintByOrder false, and CompleteJobLoad itself
            // then runs on the UI thread.
            this.Dispatcher.Invoke(() => DisplayStatusMessage(error_message));
            this.Dispatcher.Invoke(() => CurrentWorkType = null);
            this.Dispatcher.Invoke(() => CurrentBatch = null);
            this.Dispatcher.Invoke(() => PrintByOrder = false);
            this.Dispatcher.Invoke(() => CompleteJobLoad());
        }

        private void EnableJobEntry()
        {
            // JobReady true lets InitJobDataRequest and InitOrderDataRequest fetch again; clearing
            // JobIdField also drops any text scanned during the run.
            JobReady = true;
            OrderIdField.IsEnabled = true;
            JobPrinterField.IsEnabled = true;
            JobLoadButton.IsEnabled = true;
            ClearField(BatchIdField);
            ClearField(OrderIdField);
            ClearAndFocusField(JobIdField); /*Positions cursor there for scanning job labels*/
        }

        private void DisableJobEntry()
        {
            // Runs only after a submission succeeds in FetchOrderXml, so a failed first submission
            // leaves entry open.
            JobReady = false;
            OrderIdField.IsEnabled = false;
            JobPrinterField.IsEnabled = false;
            JobLoadButton.IsEnabled = false;
        }

        /*Called when all files have been cut successfully from Wasatch*/
        private void CompleteJobLoad()
        {
            // The cutter poll starts before validation, so it may already be checking the cutter
            // unit while the dialogs below wait for the operator.
            StartCutJobQuery(); /*Starts timer to query print queue for any>1 items to print on cutter*/
            // Validation counts against the cycle still at the head of GangQueue, so it has to run
            // before ResetCurrentCycle removes that cycle.
            ValidatePrintQueueAgainstDesigns();
            /*If no more jobs left in the queue it means they're all printing.  So just reset the app to allow another batch of jobs*/
            if (GangQueue != null && GangQueue.Count() > 0)
            {
                // The head sheet stands for the cycle that just finished; e.g. chunk 2 with
                // chunk_count 3 adds " (chunk 2 of 3)", and a chunk_count of 1 or less adds
                // nothing.
                var lastItem = GangQueue.First();
                string chunk_label = lastItem.chunk_count > 1
                    ? string.Format(" (chunk {0} of {1})", lastItem.chunk, lastItem.chunk_count)
                    : "";
                this.Dispatcher.Invoke(() => DisplayStatusMessage(string.Format("Order {0} Job {1}{2} has completed printing, checking for next order in batch.", lastItem.order_id, lastItem.job_id, chunk_label)));
                // The finished sheet, work type, PrintByOrder and batch print type all go to
                // PrintCycleService.WithoutCycle, so how many sheets leave the queue depends on
                // those values.
                GangQueue = ResetCurrentCycle(lastItem);
                /*This means they're not batch items, so we need to clear gangsheet queue*/
                if (GangQueue.Count() == 0)
                {
                    // Only non-batch work and single_print batches not printed by order get an
                    // empty queue set to null; other empty queues stay in place, and either way
                    // the next check reopens job entry.
                    if ((CurrentWorkType != null && CurrentWorkType != "batch") || (CurrentBatch != null && CurrentBatch.print_type == "single_print" && !PrintByOrder))
                    {
                        log.DebugFormat("Work is not a batch, clearing the gangsheet queue. Current work type: {0}, Current batch {1}", CurrentWorkType, CurrentBatch?.id);
                        GangQueue = null;
                    }
                }
            }
            /*Alert system of next order id found in batch and run cycle again*/
            if (GangQueue != null && GangQueue.Count() > 0)
            {
                // OrderId is read from the new head sheet; FetchOrderXml then downloads and
                // submits the next cycle and restarts polling on success.
                OrderId = GangQueue.First().order_id;
                this.Dispatcher.Invoke(() => DisplayStatusMessage(string.Format("Order {0} is now processing.", OrderId)));
                FetchOrderXml();
            }
            else
            {
                // Stops polling and the fail timeout; the cutter timer started above keeps
                // running.
                StopJobQuery();
                /*No more items in the queue, so let's restart app to clean up timers*/
                this.Dispatcher.Invoke(() => EnableJobEntry());
                this.Dispatcher.Invoke(() => DisplayStatusMessage("All files printed for this batch. Ready for next batch or order."));
            }
        }

        /*Removes the just-finished cycle's gang sheets from the queue*/
        private Queue<GangSheet> ResetCurrentCycle(GangSheet finished)
        {
            // GangQueue must be non-null here, which CompleteJobLoad checks before calling; the
            // logged count is taken before removal.
            log.DebugFormat("Resetting order {0} job {1} chunk {2}. Count of gangsheets: {3}", finished.order_id, finished.job_id, finished.chunk, GangQueue.Count());
            return PrintCycleService.WithoutCycle(GangQueue, finished, CurrentWorkType, PrintByOrder, CurrentBatch?.print_type);
        }

        private bool GetMachineStatus()
        {
            // Sends the machine token header from GenerateApiRequest; any status other than 200
            // returns false and leaves MachineName unset.
            var client = new RestClient(ConfigurationService.ApiEndpoint);
            var request = GenerateApiRequest("status/machine", Method.GET);
            var machineResponse = client.Execute<MachineStatus>(request);
            if (ReturnNumericStatusCode(machineResponse.StatusCode) == 200)
            {
                MachineName = machineResponse.Data.name;
                return true;
            }
            else
            {
                return false;
            }
        }

        private void AttachEvents()
        {
            LoginDisplay.Visibility = Visibility.Visible;
            PinLoginField.KeyDown += new KeyEventHandler(OnLoginDownHandler);
            LoginButton.Click += new RoutedEventHandler(LoginButton_Click);
            LogoutButton.Click += new RoutedEventHandler(LogoutButton_Click);
            PinLoginField.Focus();
        }

        private void AttachLoadEvents()
        {
            // Enter in any of the three id fields only moves focus to the printer field; loading
            // starts on Enter there or on the Load button.
            BatchIdField.KeyDown += new KeyEventHandler(OnJobEnterHandler);
            OrderIdField.KeyDown += new KeyEventHandler(OnJobEnterHandler);
            JobIdField.KeyDown += new KeyEventHandler(OnJobEnterHandler);
            JobPrinterField.KeyDown += new KeyEventHandler(OnPrinterEnterHandler);
            JobLoadButton.Click += new RoutedEventHandler(JobLoadButton_Click);
            InitVariantTypeSelector();
            OrderIdField.Focus();
        }

        /*Populates the variant dropdown from the machine's enabled variant types and restores the saved selection*/
        private void InitVariantTypeSelector()
        {
            // Options expose Display and Value; the saved VariantType, with null read as an empty
            // string, is matched by Value, and an unmatched value falls back to the first option
            // after a warning.
            var options = ConfigurationService.EnabledVariantTypes();
            VariantTypeSelector.ItemsSource = options;
            string saved = ConfigurationService.VariantType ?? "";
            var selected = options.FirstOrDefault(o => o.Value == saved);
            if (selected == null)
            {
                log.WarnFormat("Saved variant type '{0}' is not in variantTypes; using '{1}'", saved, options[0].Display);
            }
            VariantTypeSelector.SelectedItem = selected ?? options[0];
        }

        /*Persists the dropdown selection immediately*/
        private void VariantTypeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The sender cast tolerates any ComboBox; no selection or a null value is stored as an
            // empty string.
            string selectedValue = (sender as ComboBox)?.SelectedValue?.ToString() ?? "";
            ConfigurationService.VariantType = selectedValue;
            log.DebugFormat("Variant type selection changed to '{0}'", string.IsNullOrEmpty(selectedValue) ? "(legacy)" : selectedValue);
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            AttemptLogin(PinLoginField.Text);
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            LogoutEmployee();
        }

        private void LoadIdByFields()
        {
            // A batch id wins even when job or order fields are filled; with all three blank,
            // InitBatchDataRequest asks GetCurrentBatch with no id.
            if(!String.IsNullOrWhiteSpace(this.BatchIdField.Text))
            {
                /*There is a batch id, so not order and job*/
                InitBatchDataRequest(this.BatchIdField.Text);
            }
            else if (!String.IsNullOrWhiteSpace(this.JobIdField.Text))
            {
                /*Always default to individual job ID to filter on. This is typically from a scan where they don't want to manually scan the order or batch*/
                InitJobDataRequest(this.JobIdField.Text);
            }
            else if (!String.IsNullOrWhiteSpace(this.OrderIdField.Text))
            {
                /*If we don't have job ID let's go to the order ID*/
                InitOrderDataRequest(this.OrderIdField.Text);
            }
            else
            {
                /*Otherwise load the next print batch which takes priority*/
                InitBatchDataRequest();
            }
        }

        private void JobLoadButton_Click(object sender, RoutedEventArgs e)
        {
            LoadIdByFields();
        }

        /*There are two actions that can happen via enter key.  One is attempt to load login, second is attempting to load a job*/
        private void OnLoginDownHandler(object sender, KeyEventArgs e)
        {
            // Only Return triggers a login; other keys go to the text box as usual.
            if (e.Key == Key.Return)
            {
                AttemptLogin(PinLoginField.Text);
            }
        }

        private void OnJobEnterHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // The printer field is cleared each time, so the unit must be entered again or
                // CurrentPrintUnit falls back to "1".
                ClearAndFocusField(JobPrinterField);
            }
        }

        private void OnPrinterEnterHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                LoadIdByFields();
            }
        }

        private void HideActionButtons()
        {
            // Used by logout and lockdown; MachineDisplay keeps its state, unlike in
            // HideAllButtons.
            LoginDisplay.Visibility = Visibility.Visible;
            OperatorDisplay.Visibility = Visibility.Hidden;
            JobCountDisplay.Visibility = Visibility.Hidden;
            PrintFileCountDisplay.Visibility = Visibility.Hidden;
            PrintQueueValidationDisplay.Visibility = Visibility.Hidden;
            PrintQueueBatchDisplay.Visibility = Visibility.Hidden;
            CurrentLoadDisplay.Visibility = Visibility.Hidden;
            JobScanDisplay.Visibility = Visibility.Hidden;
            PrintLoadDisplay.Visibility = Visibility.Hidden;
        }

        private void ShowActionButtons()
        {
            LoginDisplay.Visibility = Visibility.Hidden;
            // JobCountDisplay is left untouched here, so once hidden it stays hidden.
            OperatorDisplay.Visibility = Visibility.Visible;
            PrintFileCountDisplay.Visibility = Visibility.Visible;
            PrintQueueValidationDisplay.Visibility = Visibility.Visible;
            PrintQueueBatchDisplay.Visibility = Visibility.Visible;
            CurrentLoadDisplay.Visibility = Visibility.Visible;
            JobScanDisplay.Visibility = Visibility.Visible;
            PrintLoadDisplay.Visibility = Visibility.Visible;
        }

        private void HideAllButtons()
        {
            LoginDisplay.Visibility = Visibility.Hidden;
            OperatorDisplay.Visibility = Visibility.Hidden;
            JobCountDisplay.Visibility = Visibility.Hidden;
            PrintFileCountDisplay.Visibility = Visibility.Hidden;
            PrintQueueValidationDisplay.Visibility = Visibility.Hidden;
            PrintQueueBatchDisplay.Visibility = Visibility.Hidden;
            CurrentLoadDisplay.Visibility = Visibility.Hidden;
            JobScanDisplay.Visibility = Visibility.Hidden;
            MachineDisplay.Visibility = Visibility.Hidden;
            PrintLoadDisplay.Visibility = Visibility.Hidden;
        }

        private bool AttemptLogin(string access_pin)
        {
            // Whitespace-only PINs are rejected locally without a request.
            if (!string.IsNullOrWhiteSpace(access_pin))
            {
                var loginClient = new RestClient(ConfigurationService.ApiEndpoint);
                var request = new RestRequest("employees/login", Method.POST);
                // Same header form as GenerateApiRequest, with the PIN sent as the access_pin
                // parameter.
                request.AddHeader("Authorization", string.Format("Token token={0}", this.ApiKey));
                request.AddParameter("access_pin", access_pin);
                var loginResp = loginClient.Execute<EmployeeLogin>(request);
                // A 200 with employee_id 0 or less still counts as an invalid PIN.
                if (ReturnNumericStatusCode(loginResp.StatusCode) == 200 && loginResp.Data.employee_id > 0)
                {
                    OperatorName = loginResp.Data.employee_name;
                    OperatorId = loginResp.Data.employee_id;
                    // The PIN text is cleared only on success; a failed attempt leaves it in the
                    // field.
                    this.PinLoginField.Text = "";
                    LoginEmployee();
                    return true;
                }
                else
                {
                    this.Dispatcher.Invoke(() => DisplayStatusMessage("Employee pin number invalid. Please try again"));
                    return false;
                }
            }
            else
            {
                this.Dispatcher.Invoke(() => DisplayStatusMessage("Employee pin number blank. Please try again"));
                return false;
            }
        }

        /*Locks the machine and lets the user know via status message and disabling items*/
        private void LockDownApp(string lock_reason)
        {
            // Reached through Dispatcher.Invoke from StartApp, so these UI calls run on the UI
            // thread.
            DisplayOperatorName("Not Found");
            DisplayStatusMessage(lock_reason);
            HideActionButtons();
        }

        private void SetFileToDelete(string file_path)
        {
            // A file gone between listing and deletion is only logged rather than deleted.
            if(System.IO.File.Exists(file_path))
            {
                System.IO.File.Delete(file_path);
            }
            else
            {
                log.DebugFormat("File to delete no longer exists: {0}", file_path);
            }
        }

        private void ClearDirectory(string directory_path)
        {
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(directory_path);
            // Files are deleted oldest first by creation time; subdirectories are left in place.
            FileInfo[] files = dir.GetFiles().OrderBy(p => p.CreationTime).ToArray();
            foreach (var file in files)
            {
                SetFileToDelete(file.FullName);
            }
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

        private string CleanId(string id)
        {
            // Keeps ASCII letters and digits only, e.g. "12-34 " becomes "1234"; text of only
            // punctuation becomes empty and is then treated as no id.
            return Regex.Replace(id, @"[^a-zA-Z0-9]", "");
        }

        private void InitBatchDataRequest(string id = "")
        {
            /*This function looks out for batches first*/
            ClearDirectory(ConfigurationService.TempHotFolderPath);
            // The temp hot folder is emptied just before this, on every load attempt, even one
            // that finds nothing.
            var clean_id = CleanId(id);
            log.DebugFormat("Starting request for id: {0}, printer: {1}", clean_id, this.CurrentPrintUnit());
            this.Dispatcher.Invoke(() => DisplayStatusMessage(string.Format("ID clean is {0}.", clean_id)));
            var jobLoader = new JobLoader();
            // With a clean id the batch is fetched by that id; when stripping leaves nothing, the
            // else branch looks up the current batch instead. This path does not check JobReady.
            if(!string.IsNullOrWhiteSpace(clean_id))
            {
                log.DebugFormat("Batch ID was not null, loading batch data.");
                CurrentBatch = jobLoader.GetCurrentBatch(this.OperatorId, clean_id);
                if (CurrentBatch != null)
                {
                    // Sheets come from print_batches/{id} with the saved variant type;
                    // PrintByOrder copies the batch flag so QR content and cycle grouping follow
                    // it.
                    GangQueue = jobLoader.FetchGangSheets(string.Format("print_batches/{0}", clean_id), this.OperatorId, ConfigurationService.VariantType);
                    CurrentWorkType = "batch";
                    PrintByOrder = CurrentBatch.print_by_order;
                    ProcessGangQueue();
                }
                else
                {
                    CurrentJobFailed("No batch found to print.");
                }
            }
            else
            {
                this.Dispatcher.Invoke(() => DisplayStatusMessage("Batch ID invalid or blank. Checking for batch."));
                CurrentBatch = jobLoader.GetCurrentBatch(this.OperatorId, null);
                if (CurrentBatch != null)
                {
                    this.Dispatcher.Invoke(() => DisplayStatusMessage("Batch found. Loading batch data."));
                    GangQueue = jobLoader.FetchGangSheets(string.Format("print_batches/{0}", CurrentBatch.id), this.OperatorId, ConfigurationService.VariantType);
                    CurrentWorkType = "batch";
                    PrintByOrder = CurrentBatch.print_by_order;
                    ProcessGangQueue();
                }
                else
                {
                    CurrentJobFailed("No batch found to print.");
                    this.Dispatcher.Invoke(() => DisplayStatusMessage("No batch found to print."));
                }

            }
        }

        private void InitJobDataRequest(string id)
        {
            ClearDirectory(ConfigurationService.TempHotFolderPath);
            var clean_id = CleanId(id);
            log.DebugFormat("Starting request for id: {0}, printer: {1}", clean_id, this.CurrentPrintUnit());
            this.Dispatcher.Invoke(() => DisplayStatusMessage(string.Format("ID clean is {0}.", clean_id)));
            var jobLoader = new JobLoader();
            // The fetch needs a non-empty id and JobReady; ProcessGangQueue runs either way, so
            // when the guard fails it works on whatever GangQueue already holds, or reports
            // failure if that is null.
            if (!string.IsNullOrWhiteSpace(clean_id) && JobReady == true)
            {
                log.DebugFormat("Job ID was not null, loading job data.");
                GangQueue = jobLoader.FetchGangSheets(string.Format("print_jobs/{0}", clean_id), this.OperatorId, ConfigurationService.VariantType);
                CurrentWorkType = "job";
                // Job loads never print by order, so the layout QR gets the J-prefixed job id.
                PrintByOrder = false;
            }
            ProcessGangQueue();
        }

        private void InitOrderDataRequest(string id)
        {
            ClearDirectory(ConfigurationService.TempHotFolderPath);
            var clean_id = CleanId(id);
            log.DebugFormat("Starting request for id: {0}, printer: {1}", clean_id, this.CurrentPrintUnit());
            this.Dispatcher.Invoke(() => DisplayStatusMessage(string.Format("ID clean is {0}.", clean_id)));
            var jobLoader = new JobLoader();
            if (!string.IsNullOrWhiteSpace(clean_id) && JobReady == true)
            {
                log.DebugFormat("Order ID was not null, loading order data.");
                GangQueue = jobLoader.FetchGangSheets(string.Format("print_orders/{0}", clean_id), this.OperatorId, ConfigurationService.VariantType);
                CurrentWorkType = "order";
                // Order loads set PrintByOrder, which puts the bare order id in the QR code and
                // posts layout height per order with no job id.
                PrintByOrder = true;
            }
            ProcessGangQueue();
        }

        private void UpdatePrintFileCount(int count)
        {
            // Shows the sheet count for the whole load, not just the current cycle.
            this.Dispatcher.Invoke(() => PrintFileCountTextBlock.Text = count.ToString());
        }

        /*"Current Load" label: target order/job plus chunk count when chunked*/
        private string BuildCurrentLoadLabel()
        {
            // e.g. a chunked batch 42 whose head sheet has chunk_count 3 gives "Batch 42 — 3
            // chunks"; order and job loads show the head sheet's order_id or job_id instead.
            string chunkSuffix = "";
            if (PrintCycleService.IsChunked(GangQueue))
            {
                chunkSuffix = string.Format(" — {0} chunks", GangQueue.First().chunk_count);
            }
            if (CurrentWorkType == "batch" && CurrentBatch != null)
            {
                return string.Format("Batch {0}{1}", CurrentBatch.id, chunkSuffix);
            }
            if (GangQueue != null && GangQueue.Count > 0)
            {
                GangSheet first = GangQueue.First();
                if (CurrentWorkType == "order")
                {
                    return string.Format("Order {0}{1}", first.order_id, chunkSuffix);
                }
                if (CurrentWorkType == "job")
                {
                    return string.Format("Job {0}{1}", first.job_id, chunkSuffix);
                }
            }
            // Shown for a null or empty queue, or a "batch" load without CurrentBatch.
            return "—";
        }

        /*Noun for the cycle progress label: chunk cycles, single jobs, or whole orders*/
        private string CycleNoun()
        {
            // Used in labels like "chunk 2/3"; batch loads that are not chunked are counted as
            // orders.
            if (PrintCycleService.IsChunked(GangQueue))
            {
                return "chunk";
            }
            return CurrentWorkType == "job" ? "job" : "order";
        }

        /*Restores the default (theme-bound) foreground on a label that was recolored for pass/fail validation*/
        private static void UseThemeForeground(TextBlock textBlock)
        {
            // ClearValue drops the local green or red brush so the style or inherited foreground
            // applies again.
            textBlock.ClearValue(TextBlock.ForegroundProperty);
        }

        /*Items expected in Wasatch per print cycle*/
        private int ExpectedDesignCountForCurrentCycle()
        {
            // One design item is expected per sheet in the current cycle.
            return CurrentCycleSheets().Count;
        }

        /*The current cycle's gangsheets*/
        private List<GangSheet> CurrentCycleSheets()
        {
            return PrintCycleService.CurrentCycleSheets(GangQueue, CurrentWorkType, PrintByOrder, CurrentBatch?.print_type);
        }

        /*Total print cycles planned for this load*/
        private int ComputeTotalCycles()
        {
            return PrintCycleService.TotalCycles(GangQueue, CurrentWorkType, PrintByOrder, CurrentBatch?.print_type);
        }

        /*Counts design files vs layouts currently in a Wasatch print queue*/
        private PrintQueueCounts CountPrintQueueItems(string PrintUnit)
        {
            var counts = new PrintQueueCounts();
            // Only ITEMs under PRINTQUEUE count; a non-200 reply or unreadable body leaves both
            // counts at zero, which the caller treats as a failed cycle.
            var client = new RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + PrintUnit);
            var request = new RestRequest(Method.GET);
            IRestResponse printQueueStatus = client.Execute(request);
            log.DebugFormat("Counting print queue items. Response from Wasatch XML: {0}", printQueueStatus.Content);
            XDocument query = ParseQueueStatus(printQueueStatus.Content);
            if (ReturnNumericStatusCode(printQueueStatus.StatusCode) == 200 && query != null)
            {
                foreach (var item in query.Descendants("PRINTQUEUE").Descendants("ITEM"))
                {
                    // An ITEM is a layout only when its layout attribute is exactly "true"; a
                    // missing attribute counts it as a design.
                    if ((string)item.Attribute("layout") == "true")
                    {
                        counts.Layouts++;
                    }
                    else
                    {
                        counts.Designs++;
                    }
                }
            }
            return counts;
        }

        /*Compares what this cycle expects Wasatch to have completed against what's currently in the print queue, so the user can tell when it's safe to print. A mismatch is treated as a failed queue and the user is warned*/
        private void ValidatePrintQueueAgainstDesigns()
        {
            int expected = ExpectedDesignCountForCurrentCycle();
            PrintQueueCounts counts = CountPrintQueueItems(CurrentPrintUnit());
            // A cycle passes only with exactly the expected designs and one layout, e.g. 4 sheets
            // need 4 designs + 1 layout = 5 items; 4 designs with 2 layouts fails.
            bool cycleValid = (counts.Designs == expected) && (counts.Layouts == 1);
            // Counters advance on every call, including failed cycles, so a wrong queue still
            // counts toward BatchTotalCycles.
            BatchCompletedCycles++;
            BatchConfirmedDesignCount += counts.Designs;
            // lastCycle needs a positive plan, so a zero total never shows a batch verdict;
            // batchComplete compares totals only, e.g. 6 expected over 3 cycles passes with 2+2+2
            // but fails with 2+1+2 = 5 or 2+3+2 = 7.
            bool lastCycle = BatchTotalCycles > 0 && BatchCompletedCycles >= BatchTotalCycles;
            bool batchComplete = BatchConfirmedDesignCount == BatchExpectedDesignCount;
            log.DebugFormat(string.Format("Print queue validation: cycle {0}/{1} expected ", BatchCompletedCycles, BatchTotalCycles)
                + string.Format("{0} design(s) + 1 layout = {1}. Wasatch has {2} design(s) + ", expected, expected + 1, counts.Designs)
                + string.Format("{0} layout(s) = {1}. Cycle valid: {2}. ", counts.Layouts, counts.Total, cycleValid)
                + string.Format("Batch confirmed {0}/{1}.", BatchConfirmedDesignCount, BatchExpectedDesignCount));
            this.Dispatcher.Invoke(() =>
            {
                // The cycle prefix appears only with more than one planned cycle, e.g. "chunk 2/3:
                // ".
                string cycleLabel = BatchTotalCycles > 1 ? string.Format("{0} {1}/{2}: ", CycleNoun(), BatchCompletedCycles, BatchTotalCycles) : "";
                PrintQueueCountTextBlock.Text = string.Format("{0}{1} design(s) + {2} layout = {3} (expected {4})", cycleLabel, counts.Designs, counts.Layouts, counts.Total, expected + 1);
                // The cycle line is colored every time; the batch line gets a color only on the
                // last cycle and is returned to the theme before that.
                PrintQueueCountTextBlock.Foreground = cycleValid ? Brushes.Green : Brushes.Red;
                PrintQueueBatchTextBlock.Text = string.Format("Batch confirmed: {0} of {1} designs ripped", BatchConfirmedDesignCount, BatchExpectedDesignCount) + (lastCycle ? "" : " (in progress)");
                if (lastCycle)
                {
                    PrintQueueBatchTextBlock.Foreground = batchComplete ? Brushes.Green : Brushes.Red;
                }
                else
                {
                    UseThemeForeground(PrintQueueBatchTextBlock); /*reset so a stale verdict isn't shown*/
                }
            });
            // MessageBox.Show inside Dispatcher.Invoke holds the calling thread until the operator
            // closes the dialog, so CompleteJobLoad does not start the next cycle before then.
            if (!cycleValid)
            {
                string warning = string.Format("Print queue mismatch on {0} {1} of {2}.\n\n", CycleNoun(), BatchCompletedCycles, BatchTotalCycles)
                    + string.Format("Expected {0} design file(s) + 1 layout ({1} items total).\n", expected, expected + 1)
                    + string.Format("Wasatch reports {0} design(s) + {1} layout(s) ({2} items total).\n\n", counts.Designs, counts.Layouts, counts.Total)
                    + "Verify every image ripped into the print queue before printing.";
                log.DebugFormat("Print queue cycle validation FAILED: " + warning.Replace("\n", " "));
                this.Dispatcher.Invoke(() =>
                {
                    DisplayStatusMessage("WARNING: " + warning.Replace("\n\n", " ").Replace("\n", " "));
                    System.Windows.MessageBox.Show(warning, "Print Queue Validation Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }
            // Checked apart from the cycle result, so a bad last cycle can raise both dialogs one
            // after the other.
            if (lastCycle && !batchComplete)
            {
                string warning = "Batch incomplete.\n\n"
                    + string.Format("Expected {0} design file(s) across {1} order(s)/job(s).\n", BatchExpectedDesignCount, BatchTotalCycles)
                    + string.Format("Only {0} design(s) were confirmed in the print queue.\n\n", BatchConfirmedDesignCount)
                    + "Some images did not reach Wasatch. Verify before printing.";
                log.DebugFormat("Print queue batch validation FAILED: " + warning.Replace("\n", " "));
                this.Dispatcher.Invoke(() =>
                {
                    DisplayStatusMessage("WARNING: " + warning.Replace("\n\n", " ").Replace("\n", " "));
                    System.Windows.MessageBox.Show(warning, "Batch Validation Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }
        }

        private void ProcessGangQueue()
        {
            // Counters and the cycle plan are reset for every new load before any download, so the
            // first validation starts from zero.
            UpdatePrintFileCount(GangQueue != null ? GangQueue.Count : 0);
            BatchExpectedDesignCount = GangQueue != null ? GangQueue.Count : 0;
            BatchConfirmedDesignCount = 0;
            BatchCompletedCycles = 0;
            BatchTotalCycles = ComputeTotalCycles();
            // Labels are reset in one Invoke so the previous load's colors and verdict do not
            // carry over.
            this.Dispatcher.Invoke(() =>
            {
                CurrentLoadTextBlock.Text = BuildCurrentLoadLabel();
                PrintQueueCountTextBlock.Text = "—";
                UseThemeForeground(PrintQueueCountTextBlock);
                PrintQueueBatchTextBlock.Text = "";
                UseThemeForeground(PrintQueueBatchTextBlock);
            });
            // A null queue ends through CurrentJobFailed; an empty but non-null queue still goes
            // on to FetchOrderXml.
            if (GangQueue != null)
            {
                FetchOrderXml();
            }
            else
            {
                CurrentJobFailed("No gangsheet found to print.");
                this.Dispatcher.Invoke(() => DisplayStatusMessage("No gangsheet found to print."));
            }
        }

        /*Downloads only the current cycle's files. The other files are fetched on later cycles*/
        private async Task DownloadCurrentCycleFiles()
        {
            var cycleSheets = CurrentCycleSheets();
            /*Remove remnant files*/
            ClearDirectory(ConfigurationService.PrinterHotFolderPath);
            // Files download one after another into the hot folder emptied just above;
            // ConfigureAwait(false) lets later steps continue on a pool thread, which is why
            // status updates go through the Dispatcher.
            foreach (GangSheet sheet in cycleSheets)
            {
                // The destination is the hot folder path plus the sheet's filename, the same name
                // ReorderLayoutRowMajor matches against RIP source files.
                string destination = string.Format("{0}\\{1}", ConfigurationService.PrinterHotFolderPath, sheet.filename);
                log.DebugFormat("Download Path: " + destination + ", URL: " + sheet.url);
                await DownloadFileToHotFolder(destination, sheet.url, cycleSheets.Count).ConfigureAwait(false);
            }
        }

        private async void FetchOrderXml()
        {
            // As an async void method nothing awaits it, so ProcessGangQueue and CompleteJobLoad
            // return before the downloads finish.
            await DownloadCurrentCycleFiles().ConfigureAwait(false);
            // The print unit's queue is cleared before submitting, which matters for validation
            // since it expects exactly this cycle's designs and one layout.
            ClearWasatchPrintQueue(CurrentPrintUnit());
            /*Run the Wasatch generation for the batch*/
            XmlDocument wasatch_xml = GetWasatchXml();
            // A null XML from FetchWasatchData ends here with no message and no timers started,
            // leaving job entry enabled.
            if (wasatch_xml != null)
            {
                if (SubmitWasatchXml(wasatch_xml, CurrentPrintUnit()))
                {
                    // Entry is disabled and polling plus the fail timeout start only after a
                    // successful submission.
                    this.Dispatcher.Invoke(() => DisableJobEntry());
                    this.Dispatcher.Invoke(() => StartJobQuery());
                }
                else
                {
                    CurrentJobFailed("Could not submit job data to Wasatch RIP API.");
                }
            }
        }

        private XmlDocument GetWasatchXml()
        {
            JobLoader jobLoader = new JobLoader();
            // FetchWasatchData receives the full GangQueue with work type, print-by-order flag,
            // operator and batch, and builds the submission XML from them.
            var wasatchXml = jobLoader.FetchWasatchData(GangQueue, CurrentWorkType, PrintByOrder, OperatorId, CurrentBatch);
            return wasatchXml;
        }

        private Task<string> DownloadFileToHotFolder(string LocalDestination, string FileUrl, int FileCount)
        {
            return Task.Run(() =>
           {
               // Each file posts its own status line with the cycle's file count, e.g.
               // "Downloading 3 file(s): " followed by the URL.
               this.Dispatcher.Invoke(() => DisplayStatusMessage(string.Format("Downloading {0} file(s): {1}", FileCount, FileUrl)));
               string fileNameOnly = Path.GetFileNameWithoutExtension(FileUrl);
               // The decoded name is used only for the log line.
               string decodedFileName = HttpUtility.UrlDecode(fileNameOnly);
               log.DebugFormat("File without extension from url is: {0}", decodedFileName);
               using (var client = new WebClient())
               {
                   try
                   {
                       // DownloadFile blocks the pool thread started by Task.Run, not the UI
                       // thread.
                       client.DownloadFile(FileUrl, LocalDestination);
                       return LocalDestination;
                   }
                   catch (WebException ex)
                   {
                       log.DebugFormat("Could not download file: {0}", ex);
                       // A WebException is only logged and the destination is still returned, so
                       // the caller's loop moves on to the next file; other exception types fault
                       // the task and surface at the await in DownloadCurrentCycleFiles.
                       return LocalDestination;
                   }
               }
           });
        }

        private void ClearWasatchPrintQueue(string PrintUnit)
        {
            var clearPrintQueue = new XmlDocument();
            // SecurityElement.Escape keeps quotes or angle brackets in the print unit from
            // breaking the attribute value.
            clearPrintQueue.LoadXml("<WASATCH ACTION='SYSTEM'><CLEARPRINTQUEUE PRINTUNIT='" + SecurityElement.Escape(PrintUnit) + "' /></WASATCH>");
            SubmitWasatchXml(clearPrintQueue, PrintUnit);
        }

        private bool QueryWasatchRipQueue(string PrintUnit)
        {
            this.Dispatcher.Invoke(() => DisplayStatusMessage("Querying the Wasatch RIP Queue to check if it has completed."));
            var client = new RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + PrintUnit);
            var request = new RestRequest(Method.GET);
            IRestResponse resp = client.Execute(request);
            log.DebugFormat("Response from Wasatch XML: {0}", resp.Content);
            XDocument query = ParseQueueStatus(resp.Content);
            // The loop returns on its first pass, so only the first RIPQUEUE element counts: no
            // ITEM children gives true, while items present, no RIPQUEUE element or an unreadable
            // reply give false.
            if (query != null)
            {
                foreach(var rip in query.Descendants("RIPQUEUE"))
                {
                    var checkItems = rip.Elements("ITEM");
                    if(checkItems.Any())
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool QueryWasatchPrintQueue(string PrintUnit)
        {
            this.Dispatcher.Invoke(() => DisplayStatusMessage("Querying the Wasatch Print Queue to check if it has completed."));
            var client = new RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + PrintUnit);
            var request = new RestRequest(Method.GET);
            IRestResponse resp = client.Execute(request);
            log.DebugFormat("Response from Wasatch XML: {0}", resp.Content);
            XDocument query = ParseQueueStatus(resp.Content);
            if (query != null)
            {
                // Only the first PRINTQUEUE element is checked: true when it has a direct ITEM
                // child, false in every other case, including an unreachable server.
                foreach (var print in query.Descendants("PRINTQUEUE"))
                {
                    var checkItems = print.Elements("ITEM");
                    if (checkItems.Any())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /*Reads a Wasatch queue status reply. An unreachable server gives an empty body, so null means there is no status to read and the caller checks again later*/
        private XDocument ParseQueueStatus(string content)
        {
            try
            {
                // A null body becomes an empty string, which XDocument.Parse rejects with an
                // XmlException just like any other non-XML text.
                return XDocument.Parse(content ?? "");
            }
            catch (XmlException xmlEx)
            {
                log.DebugFormat("Wasatch queue status is not XML: {0}", xmlEx.Message);
                return null;
            }
        }

        /*Checks the print queue for a layout item with the given output value*/
        private bool QueryforLayout(string PrintUnit, int output_value)
        {
            this.Dispatcher.Invoke(() => DisplayStatusMessage("Querying the Wasatch Print Queue to check if a layout is processing."));
            var client = new RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + PrintUnit);
            var request = new RestRequest(Method.GET);
            IRestResponse resp = client.Execute(request);
            log.DebugFormat("Querying for Layout to Print. Response from Wasatch XML Status Code {0}: {1}", ReturnNumericStatusCode(resp.StatusCode), resp.Content);
            XDocument query = ParseQueueStatus(resp.Content);
            if (query != null)
            {
                // Matches any layout ITEM under any PRINTQUEUE whose output attribute text equals
                // the number as text, e.g. 1 matches output="1" but not output="01".
                if(query
                    .Descendants("PRINTQUEUE")
                    .Descendants("ITEM")
                    .Where(i => (string)i.Attribute("layout") == "true")
                    .Where(i => (string)i.Attribute("output") == output_value.ToString())
                    .FirstOrDefault() != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        /*Takes a wasatch print queue printer code and checks for items despite the layout/uncut rule*/
        /*DeleteItems if true will check each item against which output it has been ripped to.  Zero means anything not ripped yet so will return items to deal with, anything above zero means these items are already printed so can be deleted*/
        private List<string> GetItemsFromPrintQueue(string PrintUnit, bool DeleteItems)
        {
            this.Dispatcher.Invoke(() => DisplayStatusMessage("Querying the Wasatch Print Queue to see if there are items to print."));
            var client = new RestClient(ConfigurationService.RipServerUri + "xmlQueueStatus.dyn?PRINTUNIT=" + PrintUnit);
            var request = new RestRequest(Method.GET);
            IRestResponse resp = client.Execute(request);
            if (ReturnNumericStatusCode(resp.StatusCode) == 200)
            {
                log.DebugFormat("Response from Wasatch XML: {0}", resp.Content);
                XDocument query = ParseQueueStatus(resp.Content);
                if (query == null)
                {
                    return null;
                }
                /*If there are items to print on the cut queue, we need to send a printed command for each one to start printing*/
                List<string> printIndexes = new List<string>();
                // Every ITEM in the reply is examined wherever it sits; each needs an output
                // attribute that parses as an integer.
                foreach (var rip in query.Descendants("ITEM"))
                {
                    var attrIndex = rip.Attribute("index");
                    string output_value = rip.Attribute("output").Value;
                    log.DebugFormat("Output value " + output_value + " for index " + attrIndex.Value);
                    // e.g. output "0" collects the index, output "2" with DeleteItems set sends a
                    // DELETE for it, and "2" without DeleteItems leaves the item alone.
                    if (attrIndex != null && int.Parse(output_value) == 0) 
                    {
                        printIndexes.Add(attrIndex.Value);
                    }
                    else if (int.Parse(output_value) > 0 && (DeleteItems == true))
                    {
                        var deleteItemCommand = new XmlDocument();
                        deleteItemCommand.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                                                    "<WASATCH ACTION='JOB'>\r\n" +
                                                    "    <DELETE printunit=\"" + PrintUnit + "\" index=\"" + attrIndex.Value + "\" />\r\n" +
                                                    "</WASATCH> ");
                        log.DebugFormat("Sending delete command for already printed file: {0}", deleteItemCommand.InnerText);
                        SubmitWasatchXml(deleteItemCommand, PrintUnit);
                    }
                }
                // An empty list means the reply parsed but nothing had output 0, and
                // CheckCutterForJobs then keeps polling.
                return printIndexes;
            }
            return null;
        }

        private XmlDocument GetLayoutFromWasatch(string PrintUnit)
        {
            this.Dispatcher.Invoke(() => DisplayStatusMessage("Querying Wasatch for Order Nest Layout."));
            // COPIES=1 and the configured NEST type go in the query string; the reply is the
            // layout XML that is edited below and then submitted by QueryQueue.
            var client = new RestClient(ConfigurationService.RipServerUri + "printQueueLayout.dyn?PRINTUNIT=" + PrintUnit + "&COPIES=1&NEST=" + ConfigurationService.NestType);
            var request = new RestRequest(Method.GET);
            IRestResponse resp = client.Execute(request);
            log.DebugFormat("Response from Wasatch XML: {0}", resp.Content);
            if (ReturnNumericStatusCode(resp.StatusCode) == 200)
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(resp.Content);
                // The reorder for "dtf" batches runs before the QR code is added, so
                // CreateQRCodeElement and the height posting both read the height that
                // ReorderLayoutRowMajor rewrote.
                if (ShouldReorderLayoutInBatchOrder())
                {
                    xmlDoc = ReorderLayoutRowMajor(xmlDoc, PrintUnit);
                }
                string qrCodeContent = "";
                // Branch order matters: an order load or any PrintByOrder batch gets the bare
                // order id before the batch branches are tried; e.g. order 512 gives "512", job 77
                // gives "J77", single_print batch 9 gives "PB9".
                if (CurrentWorkType == "order" || PrintByOrder == true)
                {
                    qrCodeContent = string.Format("{0}", GangQueue.First().order_id);
                    xmlDoc = CreateQRCodeElement(xmlDoc, qrCodeContent);
                }
                else if (CurrentWorkType == "job")
                {
                    qrCodeContent = string.Format("J{0}", GangQueue.First().job_id);
                    xmlDoc = CreateQRCodeElement(xmlDoc, qrCodeContent);
                }
                else if (CurrentWorkType == "batch" && CurrentBatch.print_type == "single_print")
                {
                    qrCodeContent = string.Format("PB{0}", CurrentBatch.id);
                    xmlDoc = CreateQRCodeElement(xmlDoc, qrCodeContent);
                }
                else if (CurrentWorkType == "batch")
                {
                    /*Standard print types*/
                    qrCodeContent = string.Format("J{0}", GangQueue.First().job_id);
                    // Other batch print types use the head sheet's job id.
                    xmlDoc = CreateQRCodeElement(xmlDoc, qrCodeContent);
                }
                var layoutNotes = xmlDoc.SelectSingleNode("/WASATCH/LAYOUT/@NOTES");
                var layoutHeights = xmlDoc.SelectSingleNode("/WASATCH/LAYOUT/@height");
                // Notes and heights change only when the layout has a NOTES attribute; when no QR
                // branch matched, NOTES is set to an empty string.
                if (layoutNotes != null && GangQueue.Count > 0)
                {
                    // Invariant parsing reads a height such as "48.25" the same way on any system
                    // locale.
                    double height = Convert.ToDouble(layoutHeights.InnerText, CultureInfo.InvariantCulture);
                    /*Adds the order or job number in the notes element of the layout*/
                    layoutNotes.InnerText = qrCodeContent;
                    /*Puts the height of the rip in the order data in db for validation checks later*/
                    if (height > 0)
                    {
                        var jobLoader = new JobLoader();
                        if (CurrentWorkType == "order" || PrintByOrder == true)
                        {
                            jobLoader.PutOrderHeightInRalratia(height, this.OperatorId, GangQueue.First().order_id, null);
                        }
                        else if (CurrentWorkType == "job")
                        {
                            jobLoader.PutOrderHeightInRalratia(height, this.OperatorId, GangQueue.First().order_id, GangQueue.First().job_id);
                        }
                        else if (CurrentWorkType == "batch" && CurrentBatch.print_type == "single_print")
                        {
                            // A single_print batch splits the layout height evenly, e.g. 30 with
                            // jobs_count 3 posts 10 for each sheet in GangQueue.
                            height = height / CurrentBatch.jobs_count;
                            foreach (GangSheet sheet in GangQueue)
                            {
                                jobLoader.PutOrderHeightInRalratia(height, this.OperatorId, sheet.order_id, sheet.job_id);
                            }
                        }
                        else if (CurrentWorkType == "batch")
                        {
                            /*Standard print types will always have one job*/
                            jobLoader.PutOrderHeightInRalratia(height, this.OperatorId, GangQueue.First().order_id, GangQueue.First().job_id);
                        }
                    }
                }
                log.DebugFormat("Generated xml for layout with modifications: {0}", xmlDoc.OuterXml);
                return xmlDoc;
            }
            // A non-200 reply returns null, which QueryQueue turns into a failed job.
            return null;
        }

        private XmlDocument CreateQRCodeElement(XmlDocument wasatch_layout, string id)
        {
            /*Appends QR code data to layout for ralratia*/
            XmlElement qrCode = wasatch_layout.CreateElement("QRCODE");
            // The layout's height attribute gives the QR's default Y position below the nest.
            XmlNode layoutHeights = wasatch_layout.SelectSingleNode("/WASATCH/LAYOUT/@height");
            qrCode.InnerText = id;
            qrCode.SetAttribute("HEIGHT", ConfigurationService.QRCodeHeight);
            qrCode.SetAttribute("XPOSITION", ConfigurationService.QRCodeXPosition);
            double currentHeight;
            // An unreadable or NaN height counts as 0, so a bottom placement lands at the margin
            // itself.
            if (!double.TryParse(layoutHeights.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out currentHeight) || double.IsNaN(currentHeight)) { currentHeight = 0; }
            // e.g. height 48.5 and margin 0.5 give Y 49; with placement "TOP" Y is just the
            // margin, 0.5.
            double yVal = currentHeight + Convert.ToDouble(ConfigurationService.QRCodeMargin);
            if (ConfigurationService.QRCodePlacement == "TOP")
            {
                yVal = Convert.ToDouble(ConfigurationService.QRCodeMargin);
            }
            qrCode.SetAttribute("YPOSITION", yVal.ToString(CultureInfo.InvariantCulture));
            XmlNode layoutNode = wasatch_layout.SelectSingleNode("/WASATCH/LAYOUT");
            if (layoutNode != null)
            {
                // With no LAYOUT element the QRCODE is created but never attached, and the
                // document comes back unchanged.
                layoutNode.AppendChild(qrCode);
            }
            return wasatch_layout;
        }

        /*DTF batches: match each PRT in the layout to its source file through xmlQueueStatus.dyn and rewrite X/Y to shelf order (by first appearance in GangQueue)*/
        private bool ShouldReorderLayoutInBatchOrder()
        {
            // The comparison ignores case, so "DTF" and "dtf" both qualify; only batch loads with
            // a CurrentBatch are reordered.
            return (CurrentWorkType == "batch" && CurrentBatch != null && string.Equals(CurrentBatch.decoration_type, "dtf", StringComparison.OrdinalIgnoreCase));
        }

        /*Repositions <PRT> children of the <LAYOUT> element so the nest matches GangQueue order*/
        private XmlDocument ReorderLayoutRowMajor(XmlDocument wasatch_layout, string print_unit)
        {
            XmlNode layoutNode = wasatch_layout.SelectSingleNode("/WASATCH/LAYOUT");
            if (layoutNode == null)
            {
                log.DebugFormat("ReorderLayoutRowMajor: no /WASATCH/LAYOUT in response; skipping reorder.");
                return wasatch_layout;
            }
            XmlNodeList prtNodesXml = layoutNode.SelectNodes("PRT");
            if (prtNodesXml == null || prtNodesXml.Count == 0)
            {
                log.DebugFormat("ReorderLayoutRowMajor: no <PRT> children to reorder.");
                return wasatch_layout;
            }
            /*Snapshot because the reorder below removes/re-appends the children, which would invalidate this live node list*/
            List<XmlElement> prtNodes = new List<XmlElement>();
            foreach (XmlNode n in prtNodesXml)
            {
                if (n is XmlElement elem)
                {
                    prtNodes.Add(elem);
                }
            }
            /*Step 1: build a map of Wasatch's queue index -> filename from xmlQueueStatus.dyn. If the API is unreachable or unexpected, skip the reorder*/
            Dictionary<string, string> indexToFilename = FetchWasatchIndexToFilenameMap(print_unit);
            if (indexToFilename == null || indexToFilename.Count == 0)
            {
                log.DebugFormat("ReorderLayoutRowMajor: could not build wasatch index->filename map; leaving layout in Wasatch order.");
                return wasatch_layout;
            }
            /*Step 2: build what the printed physical order should be, from GangQueue (first-appearance)*/
            Dictionary<string, int> filenameToShelfRank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int nextRank = 0;
            if (GangQueue != null)
            {
                foreach (GangSheet sheet in GangQueue)
                {
                    // Ranks follow first appearance, e.g. filenames a, b, a, c give a rank 0, b
                    // rank 1 and c rank 2, so PRTs for both a sheets share rank 0.
                    if (!string.IsNullOrEmpty(sheet.filename) && !filenameToShelfRank.ContainsKey(sheet.filename))
                    {
                        filenameToShelfRank[sheet.filename] = nextRank;
                        nextRank++;
                    }
                }
            }
            /*Unmatched PRTs go to the end of the mapping, preserving their relative order, so they don't disappear*/
            int unmatchedFallbackBase = nextRank;
            List<Tuple<XmlElement, int, double, double>> prtsWithShelfRank = new List<Tuple<XmlElement, int, double, double>>();
            foreach (XmlElement prt in prtNodes)
            {
                string rawIndex = prt.InnerText == null ? "" : prt.InnerText.Trim();
                string probeIndex = rawIndex;
                // A leading 'w' or 'W' on the PRT text is dropped before lookup, e.g. "w12" probes
                // index "12".
                if (probeIndex.Length > 0 && (probeIndex[0] == 'w' || probeIndex[0] == 'W'))
                {
                    probeIndex = probeIndex.Substring(1);
                }
                int shelfRank;
                string filename;
                if (indexToFilename.TryGetValue(probeIndex, out filename) && filenameToShelfRank.TryGetValue(filename, out shelfRank))
                {
                    /*resolved*/
                }
                else
                {
                    // e.g. with 3 ranked filenames, the first two unmatched PRTs get ranks 3 and 4
                    // in layout order.
                    shelfRank = unmatchedFallbackBase++;
                    log.DebugFormat("ReorderLayoutRowMajor: PRT '{0}' (raw '{1}') unmatched to GangQueue; appending at end.", probeIndex, rawIndex);
                }
                // Missing or unreadable WIDTH or HEIGHT become 0, so such a PRT takes only the
                // margin across and adds no row height.
                double width = ParseInvariantDouble(prt.GetAttribute("WIDTH"), 0);
                double height = ParseInvariantDouble(prt.GetAttribute("HEIGHT"), 0);
                prtsWithShelfRank.Add(new Tuple<XmlElement, int, double, double>(prt, shelfRank, width, height));
            }
            /*Step 3: sort by shelf rank, then assign row-major X/Y*/
            List<Tuple<XmlElement, int, double, double>> prtsInShelfOrder = prtsWithShelfRank.OrderBy(t => t.Item2).ToList();
            // Roll width and margin fall back to 22.5 and 0.25 when the settings are unreadable.
            // The sort above uses LINQ's stable OrderBy, so PRTs sharing a rank keep their layout
            // order.
            double rollWidth = ParseInvariantDouble(ConfigurationService.RollWidth, 22.5);
            double itemMargin = ParseInvariantDouble(ConfigurationService.ImageMargin, 0.25);
            double cursorX = 0;
            double cursorY = 0;
            double rowHeight = 0;
            double maxBottom = 0;
            foreach (var tuple in prtsInShelfOrder)
            {
                XmlElement prt = tuple.Item1;
                double width = tuple.Item3;
                double height = tuple.Item4;
                // Wrap when the item would pass the roll edge, with a 1e-4 tolerance so rounding
                // does not push an exact fit to a new row; cursorX > 0 stops a row's first item
                // from wrapping. With width 22.5, margin 0.25, widths 10, 10, 10 and heights 5, 8,
                // 6: (0,0), (10.25,0), then 30.5 > 22.5 wraps to (0,8.25), leaving maxBottom
                // 14.25.
                if (cursorX > 0 && cursorX + width > rollWidth + 1e-4)
                {
                    cursorY += rowHeight + itemMargin;
                    cursorX = 0;
                    rowHeight = 0;
                }
                // An oversized item has already wrapped if the row was occupied, so it starts at X
                // 0; the next item then wraps too, since cursorX alone exceeds the roll.
                if (width > rollWidth + 1e-4)
                {
                    /*No-crop wins over consistency, let this stragger over the roll*/
                    log.DebugFormat("ReorderLayoutRowMajor: PRT width {0} exceeds rollWidth {1}; placing at X=0 on its own row.", width, rollWidth);
                }
                // Positions are written with four decimals in invariant culture, e.g. 10.25
                // becomes "10.2500".
                prt.SetAttribute("XPOSITION", cursorX.ToString("0.0000", CultureInfo.InvariantCulture));
                prt.SetAttribute("YPOSITION", cursorY.ToString("0.0000", CultureInfo.InvariantCulture));
                // The margin follows every item, the last in a row included; the row height is the
                // tallest item placed so far in that row.
                cursorX += width + itemMargin;
                if (height > rowHeight)
                {
                    rowHeight = height;
                }
                // maxBottom tracks the lowest edge of any item; no margin is added below the last
                // row.
                double bottomOfThisItem = cursorY + height;
                if (bottomOfThisItem > maxBottom)
                {
                    maxBottom = bottomOfThisItem;
                }
            }
            /*Step 4: reorder siblings in the DOM to match shelf order*/
            foreach (XmlElement original in prtNodes)
            {
                // Removing and re-appending moves the PRTs after any other LAYOUT children, now in
                // shelf order.
                layoutNode.RemoveChild(original);
            }
            foreach (Tuple<XmlElement, int, double, double> tuple in prtsInShelfOrder)
            {
                layoutNode.AppendChild(tuple.Item1);
            }
            /*Update layout height so downstream validation (which reads /WASATCH/LAYOUT/@height) sees the new footprint*/
            XmlElement layoutElement = layoutNode as XmlElement;
            if (layoutElement != null && layoutElement.HasAttribute("height"))
            {
                // Only an existing height attribute is rewritten, to three decimals, e.g.
                // "14.250".
                layoutElement.SetAttribute("height", maxBottom.ToString("0.000", CultureInfo.InvariantCulture));
            }
            log.DebugFormat("ReorderLayoutRowMajor: reordered {0} PRTs row-major; new layout height: {1}", prtsInShelfOrder.Count, maxBottom);
            return wasatch_layout;
        }

        /*Queries xmlQueueStatus.dyn and returns a dictionary of Wasatch `index` -> `sourcefile` basename for every non-layout item. null means the API couldn't be reached or parsed*/
        private Dictionary<string, string> FetchWasatchIndexToFilenameMap(string print_unit)
        {
            var clientStatus = new RestClient(string.Format("{0}xmlQueueStatus.dyn?PRINTUNIT={1}", ConfigurationService.RipServerUri, print_unit));
            var requestStatus = new RestRequest(Method.GET);
            IRestResponse queueResponse = clientStatus.Execute(requestStatus);
            // A null response or body, or a non-200 status, returns null, and the caller then
            // keeps the RIP server's own layout order.
            if (queueResponse == null || queueResponse.Content == null || ReturnNumericStatusCode(queueResponse.StatusCode) != 200)
            {
                log.DebugFormat("FetchWasatchIndexToFilenameMap: xmlQueueStatus.dyn returned non-200 or empty body.");
                return null;
            }
            Dictionary<string, string> indexToFilename = new Dictionary<string, string>();
            try
            {
                XDocument queueDoc = XDocument.Parse(queueResponse.Content);
                // Layout items are skipped, and a repeated index keeps the last sourcefile seen.
                foreach (XElement itemElem in queueDoc.Descendants("ITEM"))
                {
                    if ((string)itemElem.Attribute("layout") == "true")
                    {
                        continue;
                    }
                    string indexAttr = (string)itemElem.Attribute("index");
                    string sourceFileAttr = (string)itemElem.Attribute("sourcefile");
                    if (!string.IsNullOrEmpty(indexAttr) && !string.IsNullOrEmpty(sourceFileAttr))
                    {
                        // Path.GetFileName strips the directory so the key matches
                        // GangSheet.filename, the name each download is saved under.
                        indexToFilename[indexAttr] = Path.GetFileName(sourceFileAttr);
                    }
                }
            }
            catch (Exception xmlEx)
            {
                // Any exception, not only a parse error, returns null here.
                log.DebugFormat("FetchWasatchIndexToFilenameMap: failed to parse xmlQueueStatus.dyn: {0}", xmlEx);
                return null;
            }
            return indexToFilename;
        }

        /*Invariant-culture TryParse that falls back to a sane default, used for the per-PRT width/height strings; locale-sensitive parsing would silently treat "." as a group separator on non-English servers*/
        private static double ParseInvariantDouble(string s, double fallback)
        {
            double parsed;
            // NumberStyles.Float accepts white space, a sign, a decimal point and an exponent but
            // no thousands separators; a null string also falls back.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }
            return fallback;
        }

        private bool SubmitWasatchXml(XmlDocument wasatch_data, string print_unit)
        {
            this.Dispatcher.Invoke(() => DisplayStatusMessage("Sending job data to Wasatch to generate RIP files. Please be patient as it takes a while to process."));
            /*
             * We POST the XML document as the request body rather than stuffing it into the URL query string.
             * Large layouts can blow past URL limits, which manifests as a UriFormatException in System.Uri
             * during RestRequest URL construction. Posting with Content-Type: text/xml avoids that.
             */
            string wasatch_xml = wasatch_data.InnerXml;
            // An XmlDocument's InnerXml includes its XML declaration when it has one, as the
            // cutter print command does.
            log.DebugFormat("Submitting layout to Wasatch by POST, {0} characters of XML.", wasatch_xml.Length);
            var client = new RestClient(ConfigurationService.RipServerUri);
            var request = new RestRequest("xmlSubmission.dyn", Method.POST);
            // With ParameterType.RequestBody the parameter name serves as the content type, so the
            // body goes out as text/xml.
            request.AddParameter("text/xml", wasatch_xml, ParameterType.RequestBody);
            IRestResponse post_response = client.Execute(request);
            log.DebugFormat("Response from Wasatch XML: {0}", post_response.Content);
            // Only 200 counts as success; any other code falls through to the query-string
            // attempt.
            if (ReturnNumericStatusCode(post_response.StatusCode) == 200)
            {
                this.Dispatcher.Invoke(() => DisplayStatusMessage("Wasatch data sent successfully. Print files should start transfer for any print ready art."));
                return true;
            }
            /*
             * Some Wasatch builds expect the XML inline as a query string (xmlSubmission.dyn?<xml>). Fall back to that
             * behavior so we don't break servers that only implement the legacy GET transport.
             */
            log.DebugFormat("POST to Wasatch returned {0}, retrying as a query string.", post_response.StatusCode);
            return SubmitWasatchXmlByQueryString(wasatch_xml);
        }

        private bool SubmitWasatchXmlByQueryString(string xml)
        {
            string final_query = ConfigurationService.RipServerUri + "xmlSubmission.dyn?";
            final_query += xml;
            log.DebugFormat("Generated Query String for Wasatch: {0}", final_query);
            // Only UriFormatException is caught; a non-200 reply and that exception both end in
            // the error status and a false result.
            try
            {
                var client = new RestClient(final_query);
                var request = new RestRequest(Method.GET);
                IRestResponse resp = client.Execute(request);
                log.DebugFormat("Response from Wasatch XML: {0}", resp.Content);
                if (ReturnNumericStatusCode(resp.StatusCode) == 200)
                {
                    this.Dispatcher.Invoke(() => DisplayStatusMessage("Wasatch data sent successfully. Print files should start transfer for any print ready art."));
                    return true;
                }
            }
            catch (UriFormatException uriEx)
            {
                log.DebugFormat("Wasatch query string rejected by System.Uri: {0}", uriEx.Message);
            }
            this.Dispatcher.Invoke(() => DisplayStatusMessage("There was an error in Wasatch data transfer."));
            return false;
        }

        private void DisplayStatusMessage(string status_message)
        {
            // Every message is logged, blank ones included; only non-blank text replaces the
            // label, so a blank message leaves the previous one on screen.
            log.DebugFormat(status_message);
            if (!string.IsNullOrWhiteSpace(status_message))
            {
                StatusMessageText.Text = status_message;
            }
        }

        private void DisplayOperatorName(string operator_name)
        {
            if (!string.IsNullOrWhiteSpace(operator_name))
            {
                OperatorNameTextBlock.Text = operator_name;
            }
        }

        private void DisplayMachineName(string machine_name)
        {
            if (!string.IsNullOrWhiteSpace(machine_name))
            {
                MachineNameTextBlock.Text = machine_name;
            }
        }

        private int ReturnNumericStatusCode(System.Net.HttpStatusCode status_code)
        {
            // The cast gives the numeric code, e.g. HttpStatusCode.OK is 200.
            return (int)status_code;
        }

        private RestRequest GenerateApiRequest(string api_name, Method api_method)
        {
            var request = new RestRequest(api_name, api_method);
            // Every API call built here carries the machine token in the Authorization header.
            request.AddHeader("Authorization", string.Format("Token token={0}", this.ApiKey));
            return request;
        }

        /// <summary>
        /// Counts the design files (non-layout items) and layouts in a Wasatch print queue
        /// </summary>
        private class PrintQueueCounts
        {
            /// <summary>
            /// ITEMs under PRINTQUEUE whose layout attribute is not "true".
            /// </summary>
            public int Designs { get; set; }
            /// <summary>
            /// ITEMs whose layout attribute is "true"; a valid cycle needs exactly one.
            /// </summary>
            public int Layouts { get; set; }

            public int Total
            {
                get
                {
                    // Shown as the item total in labels and warnings, e.g. 4 designs + 1 layout =
                    // 5.
                    return this.Designs + this.Layouts;
                }
            }
        }
    }
}
