// STAND-IN: the Integration Manager web service over the stand-in's data (see StandIn.cs).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Xml;
using PELTANIX.VUE.IntegrationManager.Entities;
using PELTANIX.VUE.IntegrationManager.Service.Contracts;

namespace IntegrationManagerStub
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class IntegrationManagerService : IIntegrationManagerService
    {
        private readonly StandIn standIn;

        public IntegrationManagerService(StandIn standIn)
        {
            this.standIn = standIn;
        }

        private DataTable Integrations
        {
            get { return standIn.Data.Tables["Integration"]; }
        }

        /// <summary>
        /// Logs the call and refuses it when the "VUE" header is missing.
        /// </summary>
        private void Accept(string call)
        {
            if (OperationContext.Current.IncomingMessageHeaders.FindHeader("VUE", string.Empty) < 0)
            {
                standIn.Log("REFUSED " + call + ": no VUE header");
                throw new FaultException("The VUE header is missing.");
            }
            standIn.Log("CALL " + call);
        }

        private static string Text(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? row[column].ToString() : string.Empty;
        }

        public ProcessIntegrations GetNotProcessedIntegrations(string integrationType)
        {
            Accept("GetNotProcessedIntegrations(\"" + integrationType + "\")");
            string type = integrationType == "E" ? "E" : "I";
            List<ProcessIntegration> jobs = new List<ProcessIntegration>();
            lock (standIn.Data)
            {
                foreach (DataRow row in Integrations.Rows)
                {
                    string status = Text(row, "Status").ToUpper();
                    if (Text(row, "IntegrationType") == type && (status == "NOT PROCESSED" || status == "IN PROCESS"))
                    {
                        jobs.Add(new ProcessIntegration
                        {
                            UploadFileID = (int)row["UploadFileID"],
                            IntegrationID = (int)row["IntegrationID"],
                            IntegrationType = type,
                            Status = Text(row, "Status"),
                            TargetEntity = Text(row, "TargetEntity"),
                            PreProcName = Text(row, "PreProcName"),
                            PostProcName = Text(row, "PostProcName")
                        });
                    }
                }
            }
            return new ProcessIntegrations { ProcessFileList = jobs };
        }

        public void SaveIntegrationStatus(ProcessIntegration integration, string exceptionMessage)
        {
            Accept("SaveIntegrationStatus(" + integration.UploadFileID + ", \"" + integration.Status + "\")");
            lock (standIn.Data)
            {
                DataRow row = standIn.Integration(integration.UploadFileID);
                if (!string.IsNullOrEmpty(integration.FileName))
                {
                    row["FileName"] = integration.FileName;
                }
                standIn.SetStatus(row, integration.Status, exceptionMessage);
            }
        }

        /// <summary>
        /// Counts the lines of the job's upload file as its imported rows and completes the job.
        /// </summary>
        public void ImportFile(int uploadFileID, string processMode, string oldStatus)
        {
            Accept("ImportFile(" + uploadFileID + ", \"" + processMode + "\", \"" + oldStatus + "\")");
            string uploadFile;
            lock (standIn.Data)
            {
                uploadFile = Text(standIn.Integration(uploadFileID), "UploadFile");
            }
            if (!File.Exists(uploadFile))
            {
                throw new FaultException("Upload file not found: " + uploadFile);
            }
            int rows = File.ReadAllLines(uploadFile).Length;
            lock (standIn.Data)
            {
                DataRow row = standIn.Integration(uploadFileID);
                row["ImportedRows"] = rows;
                row["OldStatus"] = oldStatus;
                standIn.SetStatus(row, "COMPLETED", string.Empty);
            }
        }

        public void ExportPrePostProc(int uploadFileID, string procedureName)
        {
            Accept("ExportPrePostProc(" + uploadFileID + ", \"" + procedureName + "\")");
            lock (standIn.Data)
            {
                if (standIn.Data.Tables["Procedure"].Select("Name = '" + procedureName.Replace("'", "''") + "'").Length == 0)
                {
                    throw new FaultException("Could not find stored procedure '" + procedureName + "'.");
                }
                standIn.Data.Tables["ProcedureRun"].Rows.Add(uploadFileID, procedureName);
            }
        }

        /// <summary>
        /// The export settings of the job that the request's IntegrationID and UploadFileDetailID
        /// name, with table 0 the data, an empty table 1 and table 2 the summary rows.
        /// </summary>
        public ExportFileInformation ExportFileDetails(string requestXml)
        {
            Accept("ExportFileDetails(" + requestXml + ")");
            XmlDocument request = new XmlDocument();
            request.LoadXml(requestXml);
            int integrationID = int.Parse(request.SelectSingleNode("Root/Integration/IntegrationID").InnerText);
            int uploadFileDetailID = int.Parse(request.SelectSingleNode("Root/Integration/UploadFileDetailID").InnerText);
            lock (standIn.Data)
            {
                DataRow[] exports = standIn.Data.Tables["Export"].Select("UploadFileDetailID = " + uploadFileDetailID);
                if ((int)standIn.Integration(uploadFileDetailID)["IntegrationID"] != integrationID || exports.Length == 0)
                {
                    throw new FaultException("No export " + uploadFileDetailID + " for integration " + integrationID);
                }
                DataRow export = exports[0];
                DataSet exportData = new DataSet();
                exportData.Tables.Add(standIn.Data.Tables[Text(export, "DataTable")].Copy());
                exportData.Tables.Add(new DataTable("Table1"));
                if (Text(export, "SummaryTable").Length > 0)
                {
                    DataTable summary = standIn.Data.Tables[Text(export, "SummaryTable")].Copy();
                    summary.TableName = "Summary";
                    exportData.Tables.Add(summary);
                }
                return new ExportFileInformation
                {
                    UploadFileDetailID = uploadFileDetailID,
                    FilePath = Text(export, "FilePath"),
                    FileType = Text(export, "FileType"),
                    FileFormat = Text(export, "FileFormat"),
                    ColumnDelimiter = Text(export, "ColumnDelimiter"),
                    RowDelimiter = Text(export, "RowDelimiter"),
                    HeaderInFirstRow = Text(export, "HeaderInFirstRow"),
                    TextQualifier = Text(export, "TextQualifier"),
                    ExpIntegrationName = Text(export, "ExpIntegrationName"),
                    IncludeSummaryInformation = Text(export, "IncludeSummaryInformation"),
                    IsDataSplitEnabled = Text(export, "IsDataSplitEnabled") == "True",
                    DataSplitColumn = Text(export, "DataSplitColumn"),
                    DataSplitOrder = Text(export, "DataSplitOrder"),
                    IsPGPEnable = Text(export, "IsPGPEnable") == "1" ? 1 : 0,
                    PGPPublicKeyFile = Text(export, "PGPPublicKeyFile"),
                    AvailableAt = Text(export, "AvailableAt"),
                    FTPEncryptionType = Text(export, "FTPEncryptionType"),
                    FtpServerAddress = Text(export, "FtpServerAddress"),
                    PortNo = Text(export, "PortNo").Length > 0 ? int.Parse(Text(export, "PortNo")) : 0,
                    FtpUserID = Text(export, "FtpUserID"),
                    FtpPassword = Text(export, "FtpPassword"),
                    FtpRemoteFolder = Text(export, "FtpRemoteFolder"),
                    DsExportData = exportData
                };
            }
        }

        public DataSet GetInProcessJobDetails()
        {
            Accept("GetInProcessJobDetails()");
            DataSet details = new DataSet();
            lock (standIn.Data)
            {
                DataView inProcess = new DataView(Integrations, "Status = 'In Process'", "UploadFileID", DataViewRowState.CurrentRows);
                DataTable table = inProcess.ToTable("INTEGRATIONDETAIL", false, "UploadFileID", "IntegrationType", "TargetEntity", "Status");
                details.Tables.Add(table);
            }
            return details;
        }

        /// <summary>
        /// Stands in for the mail: writes one line a job to the output.
        /// </summary>
        public void SendFileStatusMail(DataSet integrationDetails)
        {
            Accept("SendFileStatusMail()");
            foreach (DataRow row in integrationDetails.Tables["INTEGRATIONDETAIL"].Rows)
            {
                standIn.Log("MAIL job " + row["UploadFileID"] + " (" + row["IntegrationType"] + ") is " + row["Status"]);
            }
        }

        public string GetFiteredSystemData(string name)
        {
            Accept("GetFiteredSystemData(\"" + name + "\")");
            return Setting(name);
        }

        public string GetVUESystemProperty(string name)
        {
            Accept("GetVUESystemProperty(\"" + name + "\")");
            return Setting(name);
        }

        private string Setting(string name)
        {
            lock (standIn.Data)
            {
                DataRow[] rows = standIn.Data.Tables["Setting"].Select("Name = '" + name.Replace("'", "''") + "'");
                return rows.Length > 0 ? Text(rows[0], "Value") : string.Empty;
            }
        }

        /// <summary>
        /// Uploads the file over FTP with explicit TLS; both TLS modes are taken the explicit way.
        /// </summary>
        public bool ExportToFTPS(ExportFileInformation exportFileInformation, string fileName)
        {
            Accept("ExportToFTPS(" + exportFileInformation.UploadFileDetailID + ", \"" + fileName + "\")");
            try
            {
                string folder = exportFileInformation.FtpRemoteFolder.Trim().Trim('/');
                string uri = "ftp://" + exportFileInformation.FtpServerAddress.Trim() + ":" + (exportFileInformation.PortNo > 0 ? exportFileInformation.PortNo : 21)
                    + "/" + (folder.Length > 0 ? folder + "/" : "") + Path.GetFileName(fileName);
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential(exportFileInformation.FtpUserID.Trim(), exportFileInformation.FtpPassword);
                request.EnableSsl = true;
                request.UseBinary = true;
                request.UsePassive = true;
                using (Stream upload = request.GetRequestStream())
                using (FileStream input = File.OpenRead(fileName))
                {
                    input.CopyTo(upload);
                }
                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    standIn.Log("FTPS " + uri + ": " + response.StatusDescription.Trim());
                }
                return true;
            }
            catch (Exception ex)
            {
                standIn.Log("FTPS failed: " + ex.Message);
                return false;
            }
        }
    }
}
