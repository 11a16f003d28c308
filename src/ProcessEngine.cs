/*
 * Runs as a Windows service that, at start and on each timer tick, reads every app setting whose
 * key contains DefaultEndpointURL. Inside the configured run-time windows, it asks the integration
 * manager service at each URL for pending import and export jobs. Each chosen job is marked In
 * Process through the service and handed as a copy to a BackgroundWorker: imports call the remote
 * ImportFile, exports fetch file details and write output through ProcessExportData, and
 * CompleteProcess then saves the export result. The ProcessMode or ExportProcessMode setting
 * decides which pending job is picked next, and failures are saved as FAILURE through the service
 * or, if that call throws too, written by a stored procedure. The static strKey, the two logging
 * locks and the HTTP runtime cache are shared by every pass and worker thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using System.Web;
using System.Xml;
using PELTANIX.Service.Extensions;
using PELTANIX.VUE.IntegrationManager.Entities;
using PELTANIX.VUE.IntegrationManager.Service.Contracts;

namespace PELTANIX.VUE.ProcessEngine
{
    /// <summary>
    /// Hosted by the service control manager: the constructor builds the timer, and all work starts
    /// from OnStart or from a timer tick.
    /// </summary>
    public class ProcessEngine : ServiceBase
    {
        #region Global Variable
        /// <summary>
        /// Log tag for the endpoint in the current pass, set by OnStart and each tick to
        /// DefaultEndpointURL plus the endpoint's 1-based position. It is static, so every thread
        /// reads whatever value was set last; CreateDynamicProxy and CompleteProcess log with it
        /// rather than with a value of their own.
        /// </summary>
        public static string strKey = "";

        /// <summary>
        /// Values the ProcessMode and ExportProcessMode settings may hold; GetIntegrationToProcess
        /// matches a setting against each StringValue with case ignored, so "entity synchronous"
        /// selects EnitySynchronous.
        /// </summary>
        public enum ProcessMode
        {
            [StringValue("Synchronous")]
            Synchronous = 1,
            [StringValue("Asynchronous")]
            Asynchronous = 2,
            [StringValue("Entity Synchronous")]
            EnitySynchronous = 3
        }
        /// <summary>
        /// Status text exchanged with the service: InProcess's string is written when a job is
        /// claimed and compared, case ignored, when choosing jobs; Completed is sent upper-cased as
        /// COMPLETED for database-table exports.
        /// </summary>
        public enum ProcessStatus
        {
            [StringValue("In Process")]
            InProcess = 1,
            [StringValue("Not Processed")]
            NotProcessed = 2,
            [StringValue("Completed")]
            Completed = 3,
            [StringValue("FTPFailure")]
            FTPFailure = 4
        }

        /// <summary>
        /// This is t used to lock the  SetLogFilesGenerationLevel--> this IM for the multiple process log
        /// </summary>
        private static object DetailLoglocker = new object();


        /// <summary>
        /// This is t used to lock the  LogActivity--> this IM for the multiple process log
        /// </summary>
        private static object LogActivitylocker = new object();

        /// <summary>
        /// Created and enabled in InitializeComponent with a 300000 ms interval, which the
        /// constructor then replaces with the TimerInteval setting.
        /// </summary>
        private Timer ProcessTimer;

        private IContainer components = null;
        #endregion

        #region Constructor
        public ProcessEngine()
        {
            try
            {
                // Logs before the timer exists; LogActivity rethrows its own failures, so an
                // unwritable log folder makes the catch's logging throw out of the constructor.
                LogActivity("ProcessEngine initiation", "");
                InitializeComponent();
                // A TimerInteval setting that is missing (read as 0), not a number, or not above
                // zero makes this assignment throw; the catch logs it and the 300000 ms interval
                // from InitializeComponent stays.
                ProcessTimer.Interval = Convert.ToDouble(ConfigurationManager.AppSettings["TimerInteval"]);
            }
            catch (Exception ex)
            {
                if (ex != null)
                {
                    if (ex.StackTrace != null)
                    {
                        LogActivity("ERROR : ProcessEngine " + ex.StackTrace);
                    }
                    if (ex.InnerException != null)
                    {
                        LogActivity("ERROR : ProcessEngine " + ex.InnerException);
                    }
                    if (ex.Message != null)
                    {
                        LogActivity("ERROR : ProcessEngine " + ex.Message);
                    }

                }
            }
        }

        /// <summary>
        /// This was added for 'Multidentity issue' for single service
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Takes URLs from every key that merely contains DefaultEndpointURL, in AllKeys
                // order; the key's own suffix is never read.
                List<string> _lstEndpointURL = new List<string>();
                foreach (var key in ConfigurationManager.AppSettings.AllKeys)
                {
                    if (key.Contains("DefaultEndpointURL"))
                    {
                        _lstEndpointURL.Add(ConfigurationManager.AppSettings[key].ToString());
                    }
                }
                if (_lstEndpointURL != null && _lstEndpointURL.Count > 0)
                {
                    for (int i = 0; i < _lstEndpointURL.Count; i++)
                    {
                        // The tag comes from position, not from the key: keys DefaultEndpointURL,
                        // DefaultEndpointURLB and DefaultEndpointURLC in that order are logged as
                        // DefaultEndpointURL1, 2 and 3.
                        strKey = "DefaultEndpointURL" + (i + 1);
                        LogActivity("Process_OnStart -> Process OnStart calls InitiateEngineProcess.", strKey);
                        // Each endpoint is handled in turn on this thread, so OnStart returns only
                        // after every endpoint's job selection and status mail are done; the
                        // imports and exports themselves carry on in workers.
                        InitiateEngineProcess(_lstEndpointURL[i], strKey);
                        GetInProcessJobDetails(_lstEndpointURL[i], strKey);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex != null)
                {
                    if (ex.StackTrace != null)
                    {
                        LogActivity("ERROR : OnStart " + ex.StackTrace);
                    }
                    if (ex.InnerException != null)
                    {
                        LogActivity("ERROR : OnStart " + ex.InnerException);
                    }
                    if (ex.Message != null)
                    {
                        LogActivity("ERROR : OnStart " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Only writes a log line; no timer or worker is touched here.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                LogActivity("Process Engine Stopped.", strKey);
            }
            catch (Exception ex)
            {
                if (ex != null)
                {
                    if (ex.StackTrace != null)
                    {
                        LogActivity("ERROR : OnStop " + ex.StackTrace);
                    }
                    if (ex.InnerException != null)
                    {
                        LogActivity("ERROR : OnStop " + ex.InnerException);
                    }
                    if (ex.Message != null)
                    {
                        LogActivity("ERROR : OnStop " + ex.Message);
                    }
                }
            }
        }
        #endregion
        #region Process

        /// <summary>
        /// Runs one pass for one endpoint: outside the ProcessRunTime windows it does nothing,
        /// otherwise it claims and launches pending imports, then pending exports. Both phases
        /// share one try, so a throw while handling imports skips the export phase for this pass,
        /// and the next pass starts over.
        /// </summary>
        private void InitiateEngineProcess(string strEnpointURL = "", string strKey = "")
        {
            ProcessIntegration objProcessInt = null;
            try
            {
                if (IsRunnableTime(strKey))
                {
                    if (strEnpointURL != null)
                    {
                        LogActivity("Main Process Started.", strKey);
                        IIntegrationManagerService imService;
                        imService = GetIMServiceProxy(strEnpointURL);
                        // An empty type argument asks for import jobs; "E" further down asks for
                        // exports.
                        ProcessIntegrations _NonProcessedIntegrations = imService.GetNotProcessedIntegrations("");
                        // Fills the cached detail-logging level before DetailLogging is first used
                        // in GetIntegrationToProcess; until that cache is filled, detail logging
                        // writes nothing.
                        GetSystem(strEnpointURL);
                        LogActivity("Retrieved Import Not Processed Integrations.", strKey);
                        // Read once per phase; a missing setting makes GetIntegrationToProcess
                        // throw inside and return null every time, so no import starts.
                        string strProcessMode = ConfigurationManager.AppSettings["ProcessMode"];
                        if (_NonProcessedIntegrations.ProcessFileList != null)
                        {
                            // Runs once per listed job and chooses again each time; a claimed job
                            // now carries In Process, so later choices skip it or, by mode, its
                            // whole type or entity. Example in Entity Synchronous mode with
                            // targets A, A, B: the first iteration picks the first A, the second
                            // picks B, the third finds nothing.
                            for (int i = 0; i < _NonProcessedIntegrations.ProcessFileList.Count; i++)
                            {
                                objProcessInt = GetIntegrationToProcess(_NonProcessedIntegrations, strProcessMode);
                                string OldStatus = string.Empty;

                                if (objProcessInt != null)
                                {
                                    OldStatus = objProcessInt.Status;
                                    // Set on the list entry itself, which is what the next choice
                                    // in this loop reads.
                                    objProcessInt.Status = ProcessStatus.InProcess.GetStringValue();
                                    // Claims the job in the database before any worker exists; if
                                    // this call throws, the catch below fails the job through the
                                    // stored procedure.
                                    imService.SaveIntegrationStatus(objProcessInt, string.Empty);
                                    objProcessInt.IntegrationType = "I";
                                    if (OldStatus != null)
                                    {
                                        // Kept so ImportFile is told the status the job had before
                                        // this claim.
                                        objProcessInt.OldStatus = OldStatus;
                                    }
                                    BackgroundWorker bkWorker = new BackgroundWorker();
                                    bkWorker.DoWork += new DoWorkEventHandler(StartProcess);
                                    objProcessInt.EndPointUrl = strEnpointURL;
                                    objProcessInt.AppKey = strKey;
                                    bkWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CompleteProcess);
                                    // The worker runs on a pool thread, so this loop does not wait
                                    // for the import to finish. It gets a copy: the status it
                                    // sets must not put the job back into this pass's choice.
                                    bkWorker.RunWorkerAsync(objProcessInt.Copy());
                                    // The job is the worker's now: a later fault in this pass
                                    // must not fail it in the database.
                                    objProcessInt = null;
                                    // Only exact Synchronous mode stops after one job; Entity
                                    // Synchronous upper-cases to ENTITY SYNCHRONOUS and keeps
                                    // looping.
                                    if (strProcessMode.ToUpper() == "SYNCHRONOUS")
                                    {
                                        break;
                                    }

                                }
                            }
                        }
                        else
                            LogActivity("Warning : No files to process -- Import Integrations", strKey);

                        // Exports are fetched once every import of this pass has been launched,
                        // not finished.
                        ProcessIntegrations _NonProcessedExportIntegrations = imService.GetNotProcessedIntegrations("E");

                        LogActivity("Retrieved Export Not Processed Integrations.", strKey);
                        // Exports choose by their own mode setting, which may differ from the
                        // import mode.
                        strProcessMode = ConfigurationManager.AppSettings["ExportProcessMode"];
                        if (_NonProcessedExportIntegrations.ProcessFileList != null)
                        {
                            for (int i = 0; i < _NonProcessedExportIntegrations.ProcessFileList.Count; i++)
                            {
                                // Builds a new proxy each time, but the two cached values are
                                // fetched only while missing from the cache.
                                GetSystem(strEnpointURL);
                                objProcessInt = GetIntegrationToProcess(_NonProcessedExportIntegrations, strProcessMode);

                                if (objProcessInt != null)
                                {
                                    objProcessInt.Status = ProcessStatus.InProcess.GetStringValue();
                                    imService.SaveIntegrationStatus(objProcessInt, string.Empty);
                                    // The pre procedure runs on this pass's thread before
                                    // hand-off, so if it throws the job stays claimed here and the
                                    // catch fails it in the database.
                                    if (objProcessInt.PreProcName != null && objProcessInt.PreProcName != string.Empty)
                                    {
                                        imService.ExportPrePostProc(objProcessInt.UploadFileID, objProcessInt.PreProcName);
                                    }
                                    // Unlike imports, IntegrationType is not set here; the export
                                    // worker sets E, which CompleteProcess checks.
                                    BackgroundWorker bkWorker = new BackgroundWorker();
                                    bkWorker.DoWork += new DoWorkEventHandler(StartExpotDataProcessing);
                                    objProcessInt.EndPointUrl = strEnpointURL;
                                    objProcessInt.AppKey = strKey;
                                    bkWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CompleteProcess);
                                    bkWorker.RunWorkerAsync(objProcessInt.Copy());
                                    objProcessInt = null;
                                    if (strProcessMode.ToUpper() == "SYNCHRONOUS")
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        else
                            LogActivity("Warning : No files to process -- Export Integrations", strKey);
                    }
                    else
                        LogActivity("Warning : No EndPoint Url mentioned -- Export Integrations", strKey);
                }
            }
            catch (Exception ex)
            {
                // objProcessInt is non-null here only for a job that was claimed but not yet
                // handed to a worker, so that job alone is failed.
                try
                {
                    //EL-361
                    if (objProcessInt != null && ex != null && ex.Message != null)
                    {
                        UpdateIntegrationException(objProcessInt.UploadFileID, ex.Message);
                    }
                }
                catch (Exception e)
                {
                    if (e != null)
                    {
                        if (e.StackTrace != null)
                        {
                            LogActivity("ERROR : InitiateEngineProcess " + e.StackTrace);
                        }
                        if (e.InnerException != null)
                        {
                            LogActivity("ERROR : InitiateEngineProcess " + e.InnerException);
                        }
                        if (e.Message != null)
                        {
                            LogActivity("ERROR : InitiateEngineProcess " + e.Message);
                        }
                    }
                }
                // The original exception is logged after the database attempt, whether or not that
                // attempt succeeded.
                if (ex != null)
                {
                    if (ex.StackTrace != null)
                    {
                        LogActivity("ERROR : InitiateEngineProcess " + ex.StackTrace);
                    }
                    if (ex.InnerException != null)
                    {
                        LogActivity("ERROR : InitiateEngineProcess " + ex.InnerException);
                    }
                    if (ex.Message != null)
                    {
                        LogActivity("ERROR : InitiateEngineProcess " + ex.Message);
                    }

                }

            }
        }

        /// <summary>
        /// DoWork handler for imports, on a worker thread. On failure it records the job's failure
        /// itself and leaves e.Result unset, so CompleteProcess only logs a warning.
        /// </summary>
        private void StartProcess(object sender, DoWorkEventArgs e)
        {
            ProcessIntegration objProcessInt = null;
            try
            {
                // An argument of another type gives null, the next line throws, and the catch
                // skips the status save because objProcessInt is null.
                objProcessInt = e.Argument as ProcessIntegration;
                DetailLogging("ProcessEngine.cs - UploadFileDetailID:" + objProcessInt.UploadFileID + "- StartProcess", objProcessInt.EndPointUrl);

                IIntegrationManagerService imService;
                imService = GetIMServiceProxy(objProcessInt.EndPointUrl);
                string strProcessMode = ConfigurationManager.AppSettings["ProcessMode"];
                // A null OldStatus is sent as an empty string.
                if (objProcessInt.OldStatus != null)
                {
                    imService.ImportFile(objProcessInt.UploadFileID, strProcessMode, objProcessInt.OldStatus);
                }
                else
                {
                    imService.ImportFile(objProcessInt.UploadFileID, strProcessMode, "");
                }
                // Passed to CompleteProcess, which saves nothing further for type I.
                e.Result = objProcessInt;
            }
            catch (Exception ex)
            {
                try
                {
                    // The failure goes first to the service as status FAILURE with the exception
                    // message; if that call throws too, the inner catch writes it through
                    // USP_IM_FailIntegration.
                    if (objProcessInt != null && objProcessInt.EndPointUrl != null)
                    {
                        objProcessInt.IntegrationType = "I";
                        objProcessInt.Status = "FAILURE";
                        IIntegrationManagerService imService;
                        imService = GetIMServiceProxy(objProcessInt.EndPointUrl);
                        imService.SaveIntegrationStatus(objProcessInt, ex.Message);
                    }
                }
                catch (Exception ex2)
                {
                    //EL-361
                    if (objProcessInt != null && ex2 != null && ex2.Message != null)
                    {
                        UpdateIntegrationException(objProcessInt.UploadFileID, ex2.Message);
                    }
                    if (ex2 != null)
                    {
                        if (ex2.StackTrace != null)
                        {
                            LogActivity("ERROR : StartProcessCatch " + ex2.StackTrace);
                        }
                        if (ex2.InnerException != null)
                        {
                            LogActivity("ERROR : StartProcessCatch " + ex2.InnerException);
                        }
                        if (ex2.Message != null)
                        {
                            LogActivity("ERROR : StartProcessCatch " + ex2.Message);
                        }

                    }
                }
                if (ex != null)
                {
                    if (ex.StackTrace != null)
                    {
                        LogActivity("ERROR : StartProcess " + ex.StackTrace);
                    }
                    if (ex.InnerException != null)
                    {
                        LogActivity("ERROR : StartProcess " + ex.InnerException);
                    }
                    if (ex.Message != null)
                    {
                        LogActivity("ERROR : StartProcess " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// DoWork handler for exports: gets the export's file details from the service, writes
        /// output through ProcessExportData unless the target is a database table, runs the post
        /// procedure and returns the job with its final status for CompleteProcess to save.
        /// </summary>
        private void StartExpotDataProcessing(object sender, DoWorkEventArgs e)
        {
            ProcessIntegration objProcessInt = null;
            try
            {
                objProcessInt = e.Argument as ProcessIntegration;
                IIntegrationManagerService imService;
                imService = GetIMServiceProxy(objProcessInt.EndPointUrl);

                DetailLogging("ProcessEngine.cs - UploadFileDetailID:" + objProcessInt.UploadFileID + "- StartExpotDataProcessing. Input Data - UploadFileDetailID: " + objProcessInt.UploadFileID, objProcessInt.EndPointUrl);

                XmlDocument doc = new XmlDocument();
                // The request ends up as Root/Integration holding IntegrationID then
                // UploadFileDetailID; for IntegrationID 7 and UploadFileID 42 the inner XML is
                // <IntegrationID>7</IntegrationID><UploadFileDetailID>42</UploadFileDetailID>.
                doc.LoadXml(@"<Root><Integration></Integration></Root>");
                XmlNode root = doc.SelectNodes("Root/Integration")[0];
                XmlNode integrationId = doc.CreateNode(XmlNodeType.Element, "IntegrationID", null);//VTD614 - Multidentity fix

                integrationId.InnerText = objProcessInt.IntegrationID.ToString();//VTD614 - Multidentity fix

                XmlNode expId = doc.CreateNode(XmlNodeType.Element, "UploadFileDetailID", null);
                expId.InnerText = objProcessInt.UploadFileID.ToString();
                root.AppendChild(integrationId);
                root.AppendChild(expId);
                ExportFileInformation objexpFile = imService.ExportFileDetails(doc.OuterXml);
                // Copied onto the details so the endpoint goes with them into ProcessData.
                objexpFile.EndPointUrl = objProcessInt.EndPointUrl; //VTD614 - Multidentity fix

                ProcessExportData objEd = new ProcessExportData();

                // Both sides are lower-cased, so "Database Table" matches as well; such exports
                // are marked COMPLETED with no file written here.
                if (objexpFile.FileType.ToLower() == "database table".ToLower())
                {
                    objProcessInt.IntegrationType = "E";
                    objProcessInt.FileName = objexpFile.ExpIntegrationName;
                    objProcessInt.Status = ProcessStatus.Completed.GetStringValue().ToUpper();
                    objProcessInt.ExceptionMessage = string.Empty;
                }
                else
                {
                    // ProcessData's array is read by position: two elements give the trimmed file
                    // name and the status as returned with an empty message, a third adds the
                    // message, and null or a single element gives FAILURE with no file name.
                    string[] strRes = objEd.ProcessData(objexpFile);

                    objProcessInt.IntegrationType = "E";

                    if (strRes != null && strRes.Length > 1)
                    {
                        objProcessInt.FileName = strRes[0].Trim();
                        objProcessInt.Status = strRes[1];
                        objProcessInt.ExceptionMessage = strRes.Length > 2 ? strRes[2] : string.Empty;
                    }
                    else
                    {
                        objProcessInt.FileName = string.Empty;
                        objProcessInt.Status = "FAILURE";
                    }
                }
                // The post procedure runs whatever the outcome above, FAILURE included; if it
                // throws, the catch saves FAILURE and e.Result stays unset.
                if (objProcessInt.PostProcName != null && objProcessInt.PostProcName != string.Empty)
                {
                    imService.ExportPrePostProc(objProcessInt.UploadFileID, objProcessInt.PostProcName);
                }
                e.Result = objProcessInt;
            }
            catch (Exception ex)
            {
                //EL-361
                try
                {
                    // As with imports, the failure is saved through the service first and written
                    // by the stored procedure only if that save throws.
                    if (objProcessInt != null && objProcessInt.EndPointUrl != null)
                    {
                        objProcessInt.IntegrationType = "E";
                        objProcessInt.Status = "FAILURE";
                        IIntegrationManagerService imService;
                        imService = GetIMServiceProxy(objProcessInt.EndPointUrl);
                        imService.SaveIntegrationStatus(objProcessInt, ex.Message);
                    }
                }
                catch (Exception ex2)
                {
                    //EL-361
                    if (objProcessInt != null && ex2 != null && ex2.Message != null)
                    {
                        UpdateIntegrationException(objProcessInt.UploadFileID, ex2.Message);
                    }
                    if (ex != null)
                    {
                        if (ex.StackTrace != null)
                        {
                            LogActivity("ERROR : StartExpotDataProcessingCatch " + ex2.StackTrace);
                        }
                        if (ex.InnerException != null)
                        {
                            LogActivity("ERROR : StartExpotDataProcessingCatch " + ex2.InnerException);
                        }
                        if (ex.Message != null)
                        {
                            LogActivity("ERROR : StartExpotDataProcessingCatch " + ex2.Message);
                        }

                    }
                }
                if (ex != null)
                {
                    if (ex.StackTrace != null)
                    {
                        LogActivity("ERROR : StartExprotDataProcessing " + ex.StackTrace);
                    }
                    if (ex.InnerException != null)
                    {
                        LogActivity("ERROR : StartExprotDataProcessing " + ex.InnerException);
                    }
                    if (ex.Message != null)
                    {
                        LogActivity("ERROR : StartExprotDataProcessing " + ex.Message);
                    }
                }

            }
        }

        /// <summary>
        /// RunWorkerCompleted handler for both job kinds. Only exports are saved here, with
        /// ExceptionMessage as the status note; imports, and jobs whose worker left no result, pass
        /// through without a save.
        /// </summary>
        private void CompleteProcess(object sender, RunWorkerCompletedEventArgs e)
        {
            ProcessIntegration objProcessInt = null;
            try
            {
                // Read inside the try: if a worker let an exception escape, reading Result throws
                // and the catch logs it with no job to fail.
                objProcessInt = e.Result as ProcessIntegration;
                if (objProcessInt == null)
                {
                    // Reached when the worker's catch already recorded the failure and left
                    // e.Result unset.
                    LogActivity("Warning : CompleteProcess :: objProcessInt is null", strKey);
                    return;
                }
                DetailLogging("ProcessEngine.cs - UploadFileDetailID:" + objProcessInt.UploadFileID + "- CompleteProcess. Input Data - UploadFileDetailID: " + objProcessInt.UploadFileID, objProcessInt.EndPointUrl);
                if (objProcessInt.IntegrationType.ToUpper() == "E")
                {
                    IIntegrationManagerService imService;
                    //VTD614 - Multidentity fix.
                    imService = GetIMServiceProxy(objProcessInt.EndPointUrl);
                    imService.SaveIntegrationStatus(objProcessInt, objProcessInt.ExceptionMessage);
                }
            }
            catch (Exception ex)
            {
                // If the status save throws, the failure is written directly through the stored
                // procedure.
                try
                {
                    //EL-361
                    if (objProcessInt != null && ex != null && ex.Message != null)
                    {
                        UpdateIntegrationException(objProcessInt.UploadFileID, ex.Message);
                    }
                }
                catch (Exception ex2)
                {
                    if (ex2 != null)
                    {
                        if (ex2.StackTrace != null)
                        {
                            LogActivity("ERROR : CompleteProcess catch catch " + ex2.StackTrace);
                        }
                        if (ex2.InnerException != null)
                        {
                            LogActivity("ERROR : CompleteProcess catch catch " + ex2.InnerException);
                        }
                        if (ex2.Message != null)
                        {
                            LogActivity("ERROR : CompleteProcess catch catch " + ex2.Message);
                        }

                    }

                }
                if (ex != null)
                {
                    if (ex.StackTrace != null)
                    {
                        LogActivity("ERROR : CompleteProcess catch " + ex.StackTrace);
                    }
                    if (ex.InnerException != null)
                    {
                        LogActivity("ERROR : CompleteProcess catch " + ex.InnerException);
                    }
                    if (ex.Message != null)
                    {
                        LogActivity("ERROR : CompleteProcess catch " + ex.Message);
                    }

                }
            }

        }
        /// <summary>
        /// Returns the first listed job the mode allows, or null when none is allowed, the mode
        /// matches no ProcessMode string, or anything throws. Synchronous blocks every job whose
        /// IntegrationType matches an In Process job's, Asynchronous skips only jobs already In
        /// Process, and Entity Synchronous blocks by TargetEntity.
        /// </summary>
        private ProcessIntegration GetIntegrationToProcess(ProcessIntegrations objIntegrations, string strProcessMode)
        {
            ProcessIntegration objIntProcess = null;
            IEnumerable<ProcessIntegration> objIntegrationProcess;
            try
            {
                // Reads ProcessFileList[0], so an empty list throws here and gives null; both
                // callers call only inside a loop over a non-empty list.
                DetailLogging("ProcessEngine.cs - UploadFileDetailID:" + objIntegrations.ProcessFileList[0].UploadFileID + "- GetIntegrationToProcess. Input Data - objIntegrations:" + objIntegrations.ProcessFileList.Count + " ,strProcessMode:" + strProcessMode);
                if (ProcessMode.Synchronous.GetStringValue().ToUpper() == strProcessMode.ToUpper())
                {
                    // Example: types I, I, E with the first I In Process leave only the E job,
                    // which is returned. A job that is itself In Process is always excluded,
                    // because its own type is in the blocked set.
                    objIntegrationProcess = from objIntegration in objIntegrations.ProcessFileList
                                            where
                                            !(from objInt in objIntegrations.ProcessFileList
                                              where objInt.Status.ToUpper() == ProcessStatus.InProcess.GetStringValue().ToUpper()
                                              select objInt.IntegrationType).Contains(objIntegration.IntegrationType)
                                             select objIntegration;

                    if (objIntegrationProcess.Count() > 0)
                    {
                        objIntProcess = objIntegrationProcess.ElementAt(0);
                    }
                    else objIntProcess = null;
                }
                else if (ProcessMode.Asynchronous.GetStringValue().ToUpper() == strProcessMode.ToUpper())
                {
                    // A job with a null Status makes this comparison throw, and the catch turns
                    // that into a null result for the whole call.
                    objIntegrationProcess = from objIntegration in objIntegrations.ProcessFileList
                                            where objIntegration.Status.ToUpper() != ProcessStatus.InProcess.GetStringValue().ToUpper()
                                            select objIntegration;
                    if (objIntegrationProcess.Count() > 0)
                    {
                        objIntProcess = objIntegrationProcess.ElementAt(0);
                    }
                    else objIntProcess = null;
                }
                else if (ProcessMode.EnitySynchronous.GetStringValue().ToUpper() == strProcessMode.ToUpper())
                {
                    objIntegrationProcess = from objIntegration in objIntegrations.ProcessFileList
                                            where !(from objInt in objIntegrations.ProcessFileList
                                                    where objInt.Status.ToUpper() == ProcessStatus.InProcess.GetStringValue().ToUpper()
                                                    select objInt.TargetEntity).Contains(objIntegration.TargetEntity)
                                                    select objIntegration;

                    if (objIntegrationProcess.Count() > 0)
                    {
                        objIntProcess = objIntegrationProcess.ElementAt(0);
                    }
                    else objIntProcess = null;
                }
            }
            catch (Exception ex)
            {
                //EL-361
                if (ex != null)
                {
                    // Only the stack trace is logged; the caller just sees null and starts nothing
                    // for that iteration.
                    if (ex.StackTrace != null)
                    {
                        LogActivity("ERROR : GetIntegrationToProcess " + ex.StackTrace);
                    }
                }
            }
            return objIntProcess;

        }

        /// <summary>
        /// Sends the status mail for the endpoint passed in when it has in-process jobs. The callers
        /// call it once for each configured endpoint.
        /// </summary>
        private void GetInProcessJobDetails(string strEnpointURL = "", string strKey = "")
        {
            try
            {
                // Checks the run-time window again, so outside it the not-runnable line is logged
                // a second time for this endpoint.
                if (IsRunnableTime(strKey))
                {
                    List<string> _lstEndpointURL = new List<string>();
                    foreach (var key in ConfigurationManager.AppSettings.AllKeys)
                    {
                        // Matches keys by value, so if two keys hold the same URL the service is
                        // queried and the mail sent once per key; a URL found under no key gets
                        // only the warning.
                        if (key.Contains("DefaultEndpointURL") && ConfigurationManager.AppSettings[key].ToString() == strEnpointURL)
                        {
                            _lstEndpointURL.Add(ConfigurationManager.AppSettings[key].ToString());
                        }
                    }
                    if (_lstEndpointURL != null && _lstEndpointURL.Count > 0)
                    {
                        for (int i = 0; i < _lstEndpointURL.Count; i++)
                        {
                            IIntegrationManagerService imService;
                            imService = GetIMServiceProxy(_lstEndpointURL[i]);
                            DataSet IntegrationDetails = imService.GetInProcessJobDetails();
                            // A result with no INTEGRATIONDETAIL table makes the indexer return
                            // null and the row count throw, which the catch logs.
                            if (IntegrationDetails != null && IntegrationDetails.Tables["INTEGRATIONDETAIL"].Rows.Count > 0)
                            {
                                imService.SendFileStatusMail(IntegrationDetails);
                            }
                        }
                    }
                    else
                        LogActivity("Warning : No EndPoint Url mentioned -- Export Integrations", strKey);
                }
            }
            catch (Exception ex)
            {
                if (ex != null)
                {
                    if (ex.StackTrace != null)
                    {
                        LogActivity("ERROR : GetInProcessJobDetails " + ex.StackTrace);
                    }
                    if (ex.InnerException != null)
                    {
                        LogActivity("ERROR : GetInProcessJobDetails " + ex.InnerException);
                    }
                    if (ex.Message != null)
                    {
                        LogActivity("ERROR : GetInProcessJobDetails " + ex.Message);
                    }
                }
            }
        }

        #endregion
        #region Utilities
        /// <summary>
        /// ProcessRunTime holds windows separated by '#', each a start and end joined by '-',
        /// parsed by Convert.ToDateTime, which puts a time with no date on today's date. Example:
        /// "08:00-12:00#13:00-18:00" at 12:30 fails both windows and returns false; at 13:00 the
        /// second window matches, since both ends are inclusive.
        /// </summary>
        private bool IsRunnableTime(string strKey = "")
        {
            try
            {
                string pRunnableTime = ConfigurationManager.AppSettings["ProcessRunTime"].Trim();
                string[] pRunTimes = pRunnableTime.Split('#');
                for (int i = 0; i < pRunTimes.Length; i++)
                {
                    string[] pRunTime = pRunTimes[i].Split('-');

                    // Both ends fall on the same day, so a window such as 22:00-02:00 matches no
                    // time. A window without '-', or any part that cannot be parsed, throws and
                    // returns false even when a later window would match.
                    if (Convert.ToDateTime(pRunTime[0]) <= System.DateTime.Now && Convert.ToDateTime(pRunTime[1]) >= System.DateTime.Now)
                        return true;
                }

                LogActivity("Process Stopped since its not Runnable time.", strKey);
                return false;
            }
            catch (Exception ex)
            {
                // A missing ProcessRunTime setting throws on Trim and lands here, so the engine
                // stays idle.
                LogActivity("ERROR : IsRunnableTime " + ex.InnerException, strKey);
                LogActivity("ERROR : IsRunnableTime " + ex.Message, strKey);
                return false;
            }
        }

        /// <summary>
        /// Create IMServiceProxy, this is to make the IM Servic calls different enduser
        /// </summary>
        /// <param name="EndpointURL"></param>
        public IIntegrationManagerService GetIMServiceProxy(string EndpointURL)
        {
            // The configured URL is joined to IntegrationManagerService.svc with nothing in
            // between, so it must end with its own separator. A new proxy is built on every call.
            return CreateDynamicProxy<IIntegrationManagerService>("PELTANIX.VUE.IntegrationManager.Service.Contracts.IIntegrationManagerService", EndpointURL, "IntegrationManagerService.svc", true) as IIntegrationManagerService;
        }

        /// <summary>
        /// This method Added for IM process engine to call the IM services
        /// </summary>
        /// <typeparam name="TContract"></typeparam>
        /// <param name="endPointName"></param>
        /// <param name="serviceFileName"></param>
        /// <param name="isTokenRequired"></param>
        /// <returns></returns>
        private object CreateDynamicProxy<TContract>(string endPointName, string EndpointURL, string serviceFileName = "", bool isTokenRequired = true)
        {
            try
            {
                SecurityToken token = null;
                string serviceUrl = string.Empty;
                // With an empty file name the URL passed on stays empty and EndpointURL goes
                // unused; GetIMServiceProxy always passes a file name.
                if (serviceFileName.Length > 0)
                    serviceUrl = EndpointURL + serviceFileName; //VTD614 - Multidentity fix
                // No security token is created here; DynamicProxy receives null.
                DynamicProxy<TContract> proxy = new DynamicProxy<TContract>(endPointName, serviceUrl, token);
                // Every proxy built here carries this same fixed message header pair.
                proxy.MessageHeaderValues.Add("VUE", "VUE");
                return proxy.Client;
            }
            catch (Exception ex)
            {
                LogActivity("ERROR : CreateDynamicProxy " + ex.Message, strKey);
                LogActivity("ERROR : CreateDynamicProxy " + ex.InnerException, strKey);
                // Logged and rethrown, so each caller handles the error in its own catch block.
                throw ex;
            }
        }
        #endregion
        #region Log

        /// <summary>
        /// This is updated for sigle service for all IM system
        /// </summary>
        /// <param name="description"></param>
        public static void LogActivity(string description, string strKey = "")
        {
            try
            {
                if (strKey == "")
                    strKey = "DefaultEndpointURL";
                // Year, two-digit month and two-digit day make eight digits, so each calendar day
                // gets its own IM_Process file.
                string todaysDate = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");
                string logFilename = string.Empty;


                string logPath = ConfigurationManager.AppSettings["IMLogFilesSharedPath"].ToString();
                logFilename = logPath + "\\IM_Process_" + todaysDate + ".log";

                // If another handle holds today's file, the line goes to a new GUID-named file
                // instead of waiting. A missing log folder also counts as locked, since it raises
                // an IOException, and the write that follows then fails.
                if (IsLogFileLocked(logFilename))
                {
                    logFilename = logPath + "\\IM_Process_" + todaysDate + "_" + Guid.NewGuid() + ".log";

                    StreamWriter sw = new StreamWriter(logFilename, true);

                    sw.WriteLine("IM Process --> [" + System.DateTime.Now + "] -- [" + description + "]");
                    sw.Close();
                }
                else
                {
                    logFilename = logPath + "\\IM_Process_" + todaysDate + ".log";
                    // The lock orders writers within this process only; the check above and this
                    // write take the lock separately, so another thread can write between them.
                    lock (LogActivitylocker)
                    {
                        using (StreamWriter sw = new StreamWriter(logFilename, true))
                        {
                            sw.WriteLine("IM Process --> [" + System.DateTime.Now + "] -- [" + description + "]");
                            sw.Flush();
                            sw.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrown with message and inner exception only, so a logging failure escapes
                // whichever catch block called LogActivity.
                throw new Exception(ex.Message, ex.InnerException);
            }
        }
        /// <summary>
        /// Fills two process-wide cache entries from the service, each only when absent. The cache
        /// is not keyed by endpoint, so values fetched from the first endpoint to fill it serve
        /// every endpoint until evicted; errors are rethrown to InitiateEngineProcess.
        /// </summary>
        public void GetSystem(string strEnpointURL = "")
        {
            try
            {
                IIntegrationManagerService imService;
                imService = GetIMServiceProxy(strEnpointURL);
                if (null == HttpRuntime.Cache.Get("IM DetailLevelLogging"))
                {
                    // Inserted with no expiry, so the value stays until the cache evicts it; a
                    // null value from the service makes Insert throw.
                    HttpRuntime.Cache.Insert("IM DetailLevelLogging", imService.GetFiteredSystemData("IM DetailLevelLogging"));
                }
                if (null == HttpRuntime.Cache.Get("IsMSExcelInstalled"))
                {
                    HttpRuntime.Cache.Insert("IsMSExcelInstalled", imService.GetFiteredSystemData("IsMSExcelInstalled"));
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Writes to a separate daily IM_Detail_ProcessEngine file only when the cached level is
        /// APPLICATION or DATABASE/APPLICATION, in any case; with nothing cached yet, as before the
        /// first GetSystem, it writes nothing.
        /// </summary>
        public static void DetailLogging(string description, string strEnpointURL = "")
        {
            try
            {
                string detailLevelLogging = "";

                if (HttpRuntime.Cache.Get("IM DetailLevelLogging") != null)
                {
                    detailLevelLogging = (string)HttpRuntime.Cache.Get("IM DetailLevelLogging");
                }
                if (detailLevelLogging.ToUpper() == "DATABASE/APPLICATION" || detailLevelLogging.ToUpper() == "APPLICATION")
                {
                    string todaysDate = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00");
                    string logFilePath = string.Empty;
                    string logPath = ConfigurationManager.AppSettings["IMLogFilesSharedPath"].ToString();
                    logFilePath = logPath + "\\IM_Detail_ProcessEngine_" + todaysDate + ".log";

                    // Same fallback as LogActivity: a held file sends the line to a new GUID-named
                    // file, written there with the IM Process prefix rather than IM Detail
                    // Process.
                    if (IsFileLocked(logFilePath))
                    {
                        logFilePath = logPath + "\\IM_Detail_ProcessEngine_" + todaysDate + "_" + Guid.NewGuid() + ".log";

                        StreamWriter sw = new StreamWriter(logFilePath, true);

                        sw.WriteLine("IM Process --> [" + System.DateTime.Now + "] -- [" + description + "]");
                        sw.Close();
                    }
                    else
                    {
                        logFilePath = logPath + "\\IM_Detail_ProcessEngine_" + todaysDate + ".log";
                        lock (DetailLoglocker)
                        {
                            using (StreamWriter sw = new StreamWriter(logFilePath, true))
                            {
                                sw.WriteLine("IM Detail Process --> [" + System.DateTime.Now + "] -- [" + description + "]");
                                sw.Flush();
                                sw.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }


        /// <summary>
        /// Reports whether the detail log can be opened exclusively right now: a missing file
        /// counts as free, since the writer will create it, and any other failure counts as locked.
        /// The file is opened and closed at once, with no change to it.
        /// </summary>
        public static bool IsFileLocked(string filePath)
        {
            FileStream stream = null;

            try
            {
                FileInfo file = new FileInfo(filePath);
                // Shares DetailLoglocker with DetailLogging's write, so this check and a write
                // from this process do not overlap.
                lock (DetailLoglocker)
                {
                    //Open the file in read/write mode to prevent others FileShare Modes to access.
                    using (stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {

                    }
                }
            }
            catch (FileNotFoundException)
            {
                //The file does not exist.
                return false;
            }
            catch (IOException)
            {
                //The file is unavailable because it is:
                //1. Still being written to.
                //2. Being processed by another thread.
                return true;
            }
            catch (Exception)
            {
                //The file is unavailable because it is:
                //Default case
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //File is not locked.
            return false;
        }

        /// <summary>
        /// Same check as IsFileLocked, for the IM_Process log and under LogActivitylocker.
        /// </summary>
        public static bool IsLogFileLocked(string filePath)
        {
            FileStream stream = null;

            try
            {
                FileInfo file = new FileInfo(filePath);

                //Open the file in read/write mode to prevent others FileShare Modes to access.
                lock (LogActivitylocker)
                {
                    {
                        using (stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {

                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                //The file does not exist.
                return false;
            }
            catch (IOException)
            {
                //The file is unavailable because it is:
                //1. Still being written to.
                //2. Being processed by another thread.
                return true;
            }
            catch (Exception)
            {
                //The file is unavailable because it is:
                //Default case
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //File is not locked.
            return false;
        }

        /// <summary>
        /// Process the files every timer interval,
        /// Added the log function to track the Process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProcessTimer_Elapsed(object sender, ElapsedEventArgs e)
        {


            // Same endpoint walk as OnStart, on a thread-pool thread for each tick. AutoReset
            // keeps its default, so a pass that outlasts the interval can run alongside the next
            // tick, each setting strKey.
            try
            {
                List<string> _lstEndpointURL = new List<string>();
                foreach (var key in ConfigurationManager.AppSettings.AllKeys)
                {
                    if (key.Contains("DefaultEndpointURL"))
                    {
                        _lstEndpointURL.Add(ConfigurationManager.AppSettings[key].ToString());
                    }
                }
                if (_lstEndpointURL != null && _lstEndpointURL.Count > 0)
                {
                    for (int i = 0; i < _lstEndpointURL.Count; i++)
                    {
                        strKey = "DefaultEndpointURL" + (i + 1);
                        LogActivity("Process_OnStart -> ProcessTimer Calls InitiateEngineProcess.", strKey);
                        InitiateEngineProcess(_lstEndpointURL[i], strKey);
                        GetInProcessJobDetails(_lstEndpointURL[i], strKey);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the next tick starts a fresh pass.
                if (ex != null)
                {
                    if (ex.Message != null)
                        LogActivity("Error : ProcessTimer_Tick -> " + ex.Message, strKey);
                }
            }

        }

        //EL-361
        /// <summary>
        /// Update Integration exception to trigger the notification to management
        /// </summary>
        /// <param name="uploadFileDetailID"></param>
        /// <param name="exceptionMessage"></param>
        public void UpdateIntegrationException(int uploadFileDetailID, string exceptionMessage)
        {
            // Fails a job directly in the database through USP_IM_FailIntegration, without going
            // through the service; callers use it when the service call that would save the
            // failure has itself thrown. Errors are logged, not rethrown, and the connection is
            // closed in finally.
            SqlConnection conn = new SqlConnection();
            try
            {
                conn.ConnectionString = ConfigurationManager.ConnectionStrings["VUE"].ToString();
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = "USP_IM_FailIntegration";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Connection = conn;
                // Zero lets the command run with no time limit.
                cmd.CommandTimeout = 0;
                cmd.Parameters.AddWithValue("@aUploadFileDetailID", uploadFileDetailID);
                cmd.Parameters.AddWithValue("@aExceptionMessage", exceptionMessage);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                if (ex != null)
                {
                    if (ex.Message != null)
                    {
                        LogActivity("ERROR : UpdateIntegrationException " + ex.Message);
                    }

                }
            }
            finally
            {
                conn.Close();
            }
        }
        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Disposes components only when disposing and after it has been set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the timer already enabled, so ticks begin about one interval after construction
        /// whether or not OnStart has run; the interval set here is replaced by TimerInteval in the
        /// constructor.
        /// </summary>
        private void InitializeComponent()
        {
            ProcessTimer = new Timer();
            ((ISupportInitialize)ProcessTimer).BeginInit();
            ProcessTimer.Enabled = true;
            ProcessTimer.Interval = 300000D;
            ProcessTimer.Elapsed += new ElapsedEventHandler(ProcessTimer_Elapsed);
            ServiceName = "ProcessEngine";
            ((ISupportInitialize)ProcessTimer).EndInit();
        }
        #endregion
    }
}
