/*
 * Writes an extracted DataSet to a file and delivers that file to a remote server. ProcessData
 * hands the set to WriteExportDataToFile, which picks a writer by file type. Its first table goes
 * to an xls workbook (through OLE DB or Excel automation), an xlsx workbook (through the Open XML
 * SDK), an XML file (from the first cell's text) or a delimited or fixed width text file (through
 * Exporter). When summary output is on, a non-empty third table becomes a separate control file,
 * written the same way. Both files may then be PGP-encrypted and are passed to ExportToFTP, which
 * uploads over FTP, FTPS or SFTP. The result is returned as a three-element array: file path,
 * status and error message. The only shared state is two static lock objects, one for the SFTP
 * known hosts file and one for text measuring.
 */
using System;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Xml;
using System.Collections.Generic;
using System.Reflection;
using A = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Windows.Forms;

using System.Linq;
using DocumentFormat.OpenXml;
using PELTANIX.VUE.PGP;

using PELTANIX.Service.Extensions;
using System.ServiceModel;
using System.IdentityModel.Tokens;
using PELTANIX.VUE.IntegrationManager.FTP;
using PELTANIX.VUE.IntegrationManager.Entities;
using System.Configuration;
using System.Security.Cryptography;
using System.Web;
using IMContracts = PELTANIX.VUE.IntegrationManager.Service.Contracts;
using PELTANIX.Common.Utilities;


namespace PELTANIX.VUE.ProcessEngine
{
    /// <summary>
    /// Holds no per-instance data: every field is a constant or a static lock, so any instance can
    /// serve any export, and concurrent exports share only the two locks.
    /// </summary>
    class ProcessExportData
    {
        /// <summary>
        /// File types that WriteExportDataToFile compares against the lower-cased FileType setting.
        /// Any other type, such as a csv or txt extension, falls through to the text writer, which
        /// is then chosen by FileFormat.
        /// </summary>
        private const string con_FileType_Excel_97_2003 = "xls";
        private const string con_FileType_Excel_2007_2010 = "xlsx";
        private const string con_FileType_XML = "xml";
        
        /// <summary>
        /// File formats for the text branch, compared with the lower-cased FileFormat setting. A
        /// format matching neither value leaves no Exporter, and the status becomes FAILURE.
        /// </summary>
        private const string con_FileFormat_FixedWidth = "fixed width";
        private const string con_FileFormat_Delimited = "delimited";

        private const string con_RowDelimeter_Other = "other";

        //Constants used instead of literal values
        private const string con_RowDelimeter_CRLF_Type = "{CR}{LF}";
        /// <summary>
        /// Each row delimiter label is compared, lower-cased, with the configured RowDelimiter and
        /// replaced by the characters of the matching enumRowDelimeter member. For example, "Tab
        /// {t}" becomes a tab character and "{CR}{LF}" becomes a carriage return followed by a line
        /// feed.
        /// </summary>
        private const string con_RowDelimeter_CR_Type = "{CR}";
        private const string con_RowDelimeter_LF_Type = "{LF}";
        private const string con_RowDelimeter_SemiColon_Type = "SemiColon {;}";
        private const string con_RowDelimeter_Tab_Type = "Tab {t}";
        private const string con_RowDelimeter_Comma_Type = "Comma {,}";

        /// <summary>
        /// "Double Quote", in any case, is the only qualifier setting that maps to a character. Any
        /// other value, including an empty one, turns qualifying off.
        /// </summary>
        private const string con_textQualifier_DoubleQuoteType = "Double Quote";
        private const string con_textQualifier_DoubleQuote = "\"";

        private const string con_SchemaFileName = "Schema.ini";

        /// <summary>
        /// Serialises the workers' reads and writes of the SFTP known hosts file.
        /// </summary>
        private static object KnownHostsLocker = new object();

        /// <summary>
        /// Serialises the workers' text measuring: GDI+ under Mono (libgdiplus) crashes the process
        /// when two threads measure at once.
        /// </summary>
        private static object MeasureTextLocker = new object();

        /// <summary>
        /// Main entry point for Processing the Extracted Data. 
        /// </summary>
        /// <param name="exportFileInformation"></param>
        public string[] ProcessData(ExportFileInformation exportFileInformation)
        {
            try
            {
                ProcessEngine.DetailLogging("ProcessEngine.cs - UploadFileDetailID:" + exportFileInformation.UploadFileDetailID
                    + "- ProcessData. Input Data - UploadFileDetailID: " + exportFileInformation.UploadFileDetailID + "",
                    "");


                // Stays null when the dataset is missing or has fewer than two tables, so the
                // caller gets null rather than a three-element result array.
                string[] result = null;

                DataSet dsExportData = exportFileInformation.DsExportData;
                // At least two tables are needed here. The writer reads table 0 as the data and,
                // when summary output is on, table 2 as the control file content.
                if (dsExportData != null && dsExportData.Tables.Count > 1)
                {
                    result = WriteExportDataToFile(exportFileInformation, dsExportData);
                }

                return result;

            }
            catch (Exception ex)
            {
                // Any exception from the logging call goes to the caller. WriteExportDataToFile
                // handles its own errors itself and returns them in the result array.
                throw ex;
            }
        }

        /// <summary>
        /// Write export Data to file
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <param name="dsExportData"></param>
        /// <returns></returns>
        private string[] WriteExportDataToFile(ExportFileInformation fileInfo, DataSet dsExportData)
        {
            // Result layout: [0] is the main file's full path (switched to the .pgp name once
            // encryption ran), [1] is the upper-cased status text, and [2] is the exception
            // message, which stays empty unless the catch below ran.
            string[] result = new string[3];
            string filePathName = string.Empty;
            string status = string.Empty;
            string errorMsg = string.Empty;

            try
            {
                ProcessEngine.DetailLogging("ProcessEngine.cs - UploadFileDetailID:" + fileInfo.UploadFileDetailID
                    + "- WriteExportDataToFile. Input Data - UploadFileDetailID: " + fileInfo.UploadFileDetailID + "",
                    "");

                string filePath = fileInfo.FilePath;
                string fileType = fileInfo.FileType;
                string fileFormat = fileInfo.FileFormat;
                string columnDelimiter = fileInfo.ColumnDelimiter;
                string rowDelimiter = fileInfo.RowDelimiter;
                string headerInFirstRow = fileInfo.HeaderInFirstRow;
                string textQualifiers = fileInfo.TextQualifier;
                // Table 0 holds the rows written to the main file. Only the text branch uses this
                // local. The Excel branches index dsExportData directly.
                DataTable dtExportData = dsExportData.Tables[0];
                // The main file's name is the integration name exactly as configured, without a
                // path. Any extension it carries is the one the file gets on disk.
                string exportFileName = fileInfo.ExpIntegrationName.Trim();
                // Builds the control file's name: integration name, "_", the
                // ControlFileNameAppender setting, "_", a timestamp down to ten-thousandths of a
                // second, then "." and the file type. A missing ControlFileNameAppender setting
                // makes Trim throw, and the catch below reports FAILURE.
                string exportControlFileName = fileInfo.ExpIntegrationName.Trim()
                                    + "_" + System.Configuration.ConfigurationManager.AppSettings["ControlFileNameAppender"].Trim()
                                    + "_" + System.DateTime.Now.ToString("yyyyMMddHHmmssffff")
                                    + "." + fileType;
                string fileName = string.Empty;

                // Set before any file is written, so result[0] carries this path even when writing
                // fails.
                filePathName = filePath + Path.DirectorySeparatorChar + exportFileName;

                // A null FileType throws on ToLower here. The catch turns that into a FAILURE
                // status with the exception message.
                if (fileType.ToLower() == con_FileType_Excel_97_2003)
                {
                    // The header flag is true only for the exact string "True". Values such as
                    // "true" or "1" give a file without a header row.
                    GenerateExcel(dsExportData.Tables[0], filePath + Path.DirectorySeparatorChar + exportFileName, headerInFirstRow == "True");
                    // Completed is provisional. The upload step at the end overwrites it with
                    // Completed or FTPFailure.
                    status = StringEnum.GetStringValue(ProcessEngine.ProcessStatus.Completed).ToUpper();

                    // The control file is written only when IncludeSummaryInformation is exactly
                    // "True" and a third table exists and has rows. Otherwise this branch writes
                    // no control file.
                    if (fileInfo.IncludeSummaryInformation == "True")
                    {
                        if (dsExportData.Tables.Count > 2 && dsExportData.Tables[2].Rows.Count > 0)
                        {
                            GenerateExcel(dsExportData.Tables[2], filePath + Path.DirectorySeparatorChar + exportControlFileName, headerInFirstRow == "True");
                        }
                    }
                }
                else if (fileType.ToLower() == con_FileType_Excel_2007_2010)
                {
                    // WriteOpenXml reads this array by position: [0] is converted to bool to
                    // switch splitting on, [1] names the column whose values become sheet names,
                    // and [2] is the sort order, "0" for ascending and "1" for descending.
                    object[] dataSplitDetails = new object[] { fileInfo.IsDataSplitEnabled, fileInfo.DataSplitColumn, fileInfo.DataSplitOrder };
                    WriteOpenXml(dsExportData.Tables[0], filePath + Path.DirectorySeparatorChar + exportFileName, headerInFirstRow == "True", dataSplitDetails);
                    status = StringEnum.GetStringValue(ProcessEngine.ProcessStatus.Completed).ToUpper();

                    if (fileInfo.IncludeSummaryInformation == "True")
                    {
                        if (dsExportData.Tables.Count > 2 && dsExportData.Tables[2].Rows.Count > 0)
                        {
                            // The summary workbook gets the same split details as the data
                            // workbook when table 2 has the split column, and no split otherwise.
                            WriteOpenXml(dsExportData.Tables[2], filePath + Path.DirectorySeparatorChar + exportControlFileName, headerInFirstRow == "True",
                                dsExportData.Tables[2].Columns.Contains(fileInfo.DataSplitColumn) ? dataSplitDetails : new object[] { false, fileInfo.DataSplitColumn, fileInfo.DataSplitOrder });
                        }
                    }
                }
                else if (fileType.ToLower() == con_FileType_XML)
                {
                    // The XML branch writes no control file. It never sets status either, so the
                    // status reaches the upload step empty, and that step then sets Completed or
                    // FTPFailure.
                    string fullPath = filePath + Path.DirectorySeparatorChar + exportFileName;
                    // The whole document is expected as the text of the first column in the first
                    // row. An empty table makes Rows[0] throw, and the export ends as FAILURE.
                    string strSQLResultSet = dsExportData.Tables[0].Rows[0].ItemArray[0].ToString();
                    XmlDocument doc = new XmlDocument();
                    // With no resolver, LoadXml does not fetch DTDs or other external resources
                    // referenced by the text.
                    doc.XmlResolver = null;
                    doc.LoadXml(strSQLResultSet);
                    // Save writes the document to disk, replacing any file of the same name.
                    doc.Save(fullPath);
                }
                else
                {
                    //Reset Delimiter if it is as per config values
                    if (rowDelimiter.ToLower() == con_RowDelimeter_Comma_Type.ToLower()) { rowDelimiter = StringEnum.GetStringValue(enumRowDelimeter.Comma); }
                    else if (rowDelimiter.ToLower() == con_RowDelimeter_SemiColon_Type.ToLower()) { rowDelimiter = StringEnum.GetStringValue(enumRowDelimeter.Semicolon); }
                    else if (rowDelimiter.ToLower() == con_RowDelimeter_Tab_Type.ToLower()) { rowDelimiter = StringEnum.GetStringValue(enumRowDelimeter.Tab); }
                    else if (rowDelimiter.ToLower() == con_RowDelimeter_CRLF_Type.ToLower()) { rowDelimiter = StringEnum.GetStringValue(enumRowDelimeter.CRLF); }
                    else if (rowDelimiter.ToLower() == con_RowDelimeter_CR_Type.ToLower()) { rowDelimiter = StringEnum.GetStringValue(enumRowDelimeter.CR); }
                    else if (rowDelimiter.ToLower() == con_RowDelimeter_LF_Type.ToLower()) { rowDelimiter = StringEnum.GetStringValue(enumRowDelimeter.LF); }

                    //Reset QualifierDelimiter if it is as per config values
                    if (textQualifiers.ToLower() == con_textQualifier_DoubleQuoteType.ToLower()) { textQualifiers = con_textQualifier_DoubleQuote; }
                    else { textQualifiers = ""; }

                    // Stays null when FileFormat is neither delimited nor fixed width. Nothing is
                    // written then, and the status becomes FAILURE.
                    Exporter exporter = null;

                    // FileFormat is read only inside this branch. The xls, xlsx and xml types
                    // ignore it.
                    if (fileFormat.ToLower() == con_FileFormat_Delimited)
                    {
                        //Reset Column Delimiter if it is as per config values
                        if (columnDelimiter.ToLower() == ProcessExportData.enumfieldDelimeter.Comma.ToString().ToLower()) { columnDelimiter = StringEnum.GetStringValue(enumfieldDelimeter.Comma); }
                        else if (columnDelimiter.ToLower() == ProcessExportData.enumfieldDelimeter.Space.ToString().ToLower()) { columnDelimiter = StringEnum.GetStringValue(enumfieldDelimeter.Space); }
                        else if (columnDelimiter.ToLower() == ProcessExportData.enumfieldDelimeter.Colon.ToString().ToLower()) { columnDelimiter = StringEnum.GetStringValue(enumfieldDelimeter.Colon); }
                        else if (columnDelimiter.ToLower() == ProcessExportData.enumfieldDelimeter.Semicolon.ToString().ToLower()) { columnDelimiter = StringEnum.GetStringValue(enumfieldDelimeter.Semicolon); }
                        else if (columnDelimiter.ToLower() == ProcessExportData.enumfieldDelimeter.Tab.ToString().ToLower()) { columnDelimiter = StringEnum.GetStringValue(enumfieldDelimeter.Tab); }

                        // Every option is copied onto the Exporter before CsvFromDatatable runs.
                        // The same instance, with the same settings, is reused below for the
                        // control file.
                        exporter = new Exporter();

                        //Get File Information
                        exporter.TextQualifiers = textQualifiers;
                        exporter.TextDelimiter = columnDelimiter;
                        exporter.HasColumnHeaders = headerInFirstRow == "True";
                        exporter.RowDelimiter = rowDelimiter;
                    }
                    else if (fileFormat.ToLower() == con_FileFormat_FixedWidth)
                    {
                        // Fixed width uses the same Exporter with an empty column delimiter. The
                        // configured ColumnDelimiter is not read on this path.
                        exporter = new Exporter();

                        exporter.TextQualifiers = textQualifiers;
                        exporter.TextDelimiter = "";
                        exporter.HasColumnHeaders = headerInFirstRow == "True";
                        exporter.RowDelimiter = rowDelimiter;
                    }

                    // For the text branch, the status is Completed only after CsvFromDatatable has
                    // returned inside the using block.
                    if (exporter != null)
                    {
                        // The StreamWriter replaces any existing file of that name. Disposing it
                        // at the end of the using block flushes the text, and that has to happen
                        // before the PGP and upload steps read the file.
                        using (StreamWriter streamWriter = new StreamWriter(filePath + Path.DirectorySeparatorChar + exportFileName))
                        {
                            exporter.CsvFromDatatable(dtExportData, streamWriter);
                            status = StringEnum.GetStringValue(ProcessEngine.ProcessStatus.Completed).ToUpper();
                        }

                        // The control file reuses the data file's qualifier, delimiters and header
                        // setting. A missing or empty table 2 only logs a warning, and the status
                        // is left unchanged.
                        if (fileInfo.IncludeSummaryInformation == "True")
                        {
                            if (dsExportData.Tables.Count > 2 && dsExportData.Tables[2].Rows.Count > 0)
                            {
                                using (StreamWriter streamWriter = new StreamWriter(filePath + Path.DirectorySeparatorChar + exportControlFileName))
                                {
                                    exporter.CsvFromDatatable(dsExportData.Tables[2], streamWriter);
                                }
                            }
                            else
                                ProcessEngine.LogActivity("WARNING :WriteExportDataToFile:IncludeSummaryInformation not found for : ", "");
                        }
                    }
                    else
                        status = "FAILURE";
                                

                }

                // Check PGP Required and Export the File
                if (fileInfo.IsPGPEnable == 1)
                {
                    // Encryption runs only when IsPGPEnable is exactly 1, and it runs after both
                    // files have been written, whichever writer was used.
                    string pgpPublicKeyPath = fileInfo.PGPPublicKeyFile;
                    // The file's existence on disk is checked, not the status. A main file written
                    // earlier by another run is encrypted and uploaded too.
                    if (File.Exists(filePath + Path.DirectorySeparatorChar + exportFileName))
                    {
                        //Remove Extension - add PGP 
                        string encryptfileName = exportFileName.Substring(0, exportFileName.LastIndexOf('.')) + ".pgp";
                        // The encrypted copy is written next to the plain file, and this code does
                        // not delete the plain one. For example, "Orders.csv" becomes
                        // "Orders.pgp". If the name has no ".", LastIndexOf returns -1, Substring
                        // throws, and the export ends as FAILURE.
                        PgpHelper.EncryptFile(filePath + Path.DirectorySeparatorChar + exportFileName, filePath + Path.DirectorySeparatorChar + encryptfileName, pgpPublicKeyPath, "");
                        exportFileName = encryptfileName;
                        filePathName = filePath + Path.DirectorySeparatorChar + exportFileName;
                    }

                    // Tested separately from the main file, so a control file left over from an
                    // earlier run is never matched: its timestamped name differs.
                    if (File.Exists(filePath + Path.DirectorySeparatorChar + exportControlFileName))
                    {
                        //Remove Extension - add PGP 
                        string encryptfileName = exportControlFileName.Substring(0, exportControlFileName.LastIndexOf('.')) + ".pgp";
                        // The control file name changes to its .pgp form, so the upload below
                        // sends the encrypted file.
                        PgpHelper.EncryptFile(filePath + Path.DirectorySeparatorChar + exportControlFileName, filePath + Path.DirectorySeparatorChar + encryptfileName, pgpPublicKeyPath, "");
                        exportControlFileName = encryptfileName;
                    }
                }


                // Starts as true, so when neither file exists nothing is uploaded and the status
                // is not turned into FTPFailure.
                bool isSucceeded = true;
                if (File.Exists(filePath + Path.DirectorySeparatorChar + exportFileName))
                {
                    // ExportToFTP uploads only for the FTP and SecureFTP destinations. For any
                    // other AvailableAt value it returns true without sending anything.
                    isSucceeded = ExportToFTP(fileInfo, filePath + Path.DirectorySeparatorChar + exportFileName);
                }

                if (File.Exists(filePath + Path.DirectorySeparatorChar + exportControlFileName))
                {
                    // The control file is uploaded even when the main file failed, and the final
                    // status is Completed only when both uploads succeeded.
                    isSucceeded = ExportToFTP(fileInfo, filePath + Path.DirectorySeparatorChar + exportControlFileName) && isSucceeded;
                }

                // A FAILURE from an unknown file format stays FAILURE.
                if (isSucceeded)
                    status = status == "FAILURE" ? status : StringEnum.GetStringValue(ProcessEngine.ProcessStatus.Completed).ToUpper();
                else
                    status = StringEnum.GetStringValue(ProcessEngine.ProcessStatus.FTPFailure).ToUpper();


            }
            catch (Exception ex)
            {
                // The inner exception's text is logged before the message. An exception raised
                // inside ExportToFTP before its own inner try also ends here, so it yields FAILURE
                // rather than FTPFailure.
                ProcessEngine.LogActivity("ERROR :WriteExportDataToFile: " + ex.InnerException, "");
                ProcessEngine.LogActivity("ERROR :WriteExportDataToFile: " + ex.Message, "");
                status = "FAILURE";
                errorMsg = ex.Message;
            }

            // The array is filled after the try block, so a caller gets the path, status and
            // message whether or not an exception was caught.
            result[0] = filePathName;
            result[1] = status;
            result[2] = errorMsg;

            return result;
        }

        /// <summary>
        /// Gets the IM Service Object
        /// </summary>
        /// <returns></returns>
        public IMContracts.IIntegrationManagerService GetIMServiceProxy(string EndpointURL)
        {
            // Builds the integration service client. The endpoint name is the contract's full type
            // name, and the service file name is appended to EndpointURL with no separator added,
            // so EndpointURL must end with its trailing slash.
            return CreateDynamicProxy<IMContracts.IIntegrationManagerService>("PELTANIX.VUE.IntegrationManager.Service.Contracts.IIntegrationManagerService", EndpointURL, "IntegrationManagerService.svc") as IMContracts.IIntegrationManagerService;
        }

        /// <summary>
        /// Create Dynamic Proxy instance using End Point name
        /// </summary>
        /// <typeparam name="TContract"></typeparam>
        /// <param name="endPointName"></param>
        /// <param name="serviceFileName"></param>
        /// <returns></returns>
        private object CreateDynamicProxy<TContract>(string endPointName, string EndpointURL, string serviceFileName = "", bool isTokenRequired = true)
        {
            try
            {
                // No token is ever created here, so the proxy is always constructed with a null
                // token.
                SecurityToken token = null;
                string endPointAddress = string.Empty;

                // With an empty serviceFileName, the address stays empty and EndpointURL is not
                // used at all.
                if (serviceFileName.Length > 0)
                    endPointAddress = EndpointURL + serviceFileName;


                // The proxy is built from the endpoint name, the composed address and the token.
                // Only its Client object leaves this method, and that object is the one cast to
                // the contract interface.
                DynamicProxy<TContract> client = new DynamicProxy<TContract>(endPointName, endPointAddress, token);

                // The header value is added to MessageHeaderValues before Client is read, so the
                // object returned below carries it.
                client.MessageHeaderValues.Add("VUE", "VUE");

                return client.Client;

            }
            catch (Exception ex)
            {

                ProcessEngine.LogActivity("Erro : CreateDynamicProxy " + ex.Message, "");
                ProcessEngine.LogActivity("Erro : CreateDynamicProxy " + ex.InnerException, "");
                // Construction errors are logged twice, once with the message and once with the
                // inner exception, and then go to the caller.
                throw ex;

            }
        }

        /// <summary>
        /// Export To FTP
        /// </summary>
        /// <param name="exportFileInformation"></param>
        private bool ExportToFTP(ExportFileInformation exportFileInformation, string fileName)
        {

            try
            {
                // The endpoint URL is logged as the detail text alongside the UploadFileDetailID.
                ProcessEngine.DetailLogging("ProcessEngine.cs - UploadFileDetailID:" + exportFileInformation.UploadFileDetailID
                    + "- ExportToFTP. Input Data - UploadFileDetailID: " + exportFileInformation.UploadFileDetailID + "",
                    exportFileInformation.EndPointUrl);

                //Decryption
                IMContracts.IIntegrationManagerService integrationService = GetIMServiceProxy(exportFileInformation.EndPointUrl);

                // The key is fetched from the integration service on every call, before the
                // destination is checked. If the service cannot be reached, the exception leaves
                // ExportToFTP and the export ends as FAILURE, not FTPFailure.
                String encryptionKey = integrationService.GetVUESystemProperty("EncryptionKey");
                // The decrypted password goes into this call's own copy of the information, so the
                // control file's call decrypts the stored cipher text again.
                exportFileInformation = exportFileInformation.Copy();
                exportFileInformation.FtpPassword = SecurityHelper.Decrypt(exportFileInformation.FtpPassword, encryptionKey);

                // Stays true for any destination other than FTP or SecureFTP, and for an empty
                // file name.
                bool isSucceeded = true;

                // AvailableAt is compared with the lower-cased enum member name. "ftp" selects
                // this branch, and "secureftp" selects the SFTP branch below.
                if (exportFileInformation.AvailableAt.ToLower() == ProcessExportData.enumAvailableAt.FTP.ToString().ToLower() && !string.IsNullOrEmpty(fileName))
                {
                    // Created before the inner try so that the finally block can close it,
                    // whichever step fails.
                    FTPFactory ftp = new FTPFactory();
                    try
                    {
                        // Both TLS modes hand the decrypted copy of the file information and the
                        // local path to the service's ExportToFTPS, and its return value becomes
                        // the result. Any other encryption type string uses plain FTP through
                        // FTPFactory.
                        if (exportFileInformation.FTPEncryptionType.ToString() == "Explicit FTP over TLS")
                        {
                            isSucceeded = integrationService.ExportToFTPS(exportFileInformation, fileName);
                        }
                        else if (exportFileInformation.FTPEncryptionType.ToString() == "Implicit FTP over TLS")
                        {
                            isSucceeded = integrationService.ExportToFTPS(exportFileInformation, fileName);
                        }
                        else
                        {
                            // Host, user and password are trimmed before use. A null value makes
                            // Trim throw, and the catch below turns that into a false result.
                            ftp.setRemoteHost(exportFileInformation.FtpServerAddress.Trim());
                            ftp.setRemoteUser(exportFileInformation.FtpUserID.Trim());
                            ftp.setRemotePass(exportFileInformation.FtpPassword.Trim());
                            // A port of zero or less leaves FTPFactory's own default port in
                            // place.
                            if (exportFileInformation.PortNo > 0)
                            {
                                ftp.setRemotePort(exportFileInformation.PortNo);
                            }
                            // The remote folder is set only when it is non-empty after trimming.
                            // Otherwise the upload goes to the login directory.
                            if (!string.IsNullOrEmpty(exportFileInformation.FtpRemoteFolder.Trim()))
                            {
                                ftp.setRemotePath(exportFileInformation.FtpRemoteFolder.Trim());
                            }
                            // The local path is trimmed before upload. It is the full path built
                            // by the caller, including the .pgp name when encryption ran.
                            ftp.upload(fileName.Trim());
                            ftp.close();
                            isSucceeded = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProcessEngine.LogActivity("ERROR :ExportToFTP. FTP:" + ex.Source, "");
                        ProcessEngine.LogActivity("ERROR :ExportToFTP. FTP: FileName " + fileName, "");
                        ProcessEngine.LogActivity("ERROR :ExportToFTP. FTP: " + ex.InnerException, "");
                        ProcessEngine.LogActivity("ERROR :ExportToFTP. FTP: " + ex.Message, "");
                        // A false result makes the caller report FTPFailure. The control file is
                        // still tried afterwards.
                        isSucceeded = false;
                    }
                    finally
                    {
                        // Close runs here as well as after the upload, so the connection is also
                        // closed when a step above throws.
                        if (ftp != null) ftp.close();
                    }

                }
                else if (exportFileInformation.AvailableAt.ToLower() == ProcessExportData.enumAvailableAt.SecureFTP.ToString().ToLower() && !string.IsNullOrEmpty(fileName))
                {
                    // SSH.NET client using password authentication. A port of zero or less selects
                    // the constructor without a port, which uses the library's default.
                    Renci.SshNet.SftpClient client = null;
                    // The same PortNo rule decides the knownHost format below, so a port of 0 is
                    // looked up under the bare host name.
                    if (exportFileInformation.PortNo > 0)
                    {
                        client = new Renci.SshNet.SftpClient(new Renci.SshNet.PasswordConnectionInfo(exportFileInformation.FtpServerAddress.Trim(), exportFileInformation.PortNo, exportFileInformation.FtpUserID.Trim(), exportFileInformation.FtpPassword.Trim()));
                    }
                    else
                    {
                        client = new Renci.SshNet.SftpClient(new Renci.SshNet.PasswordConnectionInfo(exportFileInformation.FtpServerAddress.Trim(), exportFileInformation.FtpUserID.Trim(), exportFileInformation.FtpPassword.Trim()));
                    }

                    // The server's host key is checked against the SFTPKnownHostsFile setting's
                    // file before the password is sent.
                    string knownHost = exportFileInformation.PortNo > 0 && exportFileInformation.PortNo != 22 ? "[" + exportFileInformation.FtpServerAddress.Trim() + "]:" + exportFileInformation.PortNo : exportFileInformation.FtpServerAddress.Trim();
                    // The key string is "<key type> <Base64 key>", the same two fields
                    // IsKnownHostKey reads from the file. If CanTrust is set to false, Connect
                    // throws, and the catch below returns false.
                    client.HostKeyReceived += (sender, e) => e.CanTrust = IsKnownHostKey(knownHost, e.HostKeyName + " " + Convert.ToBase64String(e.HostKey));

                    try
                    {
                        // The host key event fires during Connect, so the known hosts lock is
                        // taken while connecting.
                        client.Connect();

                        if (!string.IsNullOrEmpty(exportFileInformation.FtpRemoteFolder))
                        {
                            client.ChangeDirectory(exportFileInformation.FtpRemoteFolder.Trim());
                        }

                        // FileMode.Open needs the file to exist. The caller checks File.Exists
                        // before calling, so this reads the file just written or encrypted.
                        using (var fileStream = new FileStream(fileName, FileMode.Open))
                        {
                            //  upload file and accept all overwrites
                            client.UploadFile(fileStream, Path.GetFileName(fileName), null);
                            fileStream.Close();
                        }

                        // Disconnect runs here on success and again in finally, which also covers
                        // a failed Connect or upload.
                        client.Disconnect();
                        isSucceeded = true;
                    }
                    catch (Exception ex)
                    {
                        ProcessEngine.LogActivity("ERROR :ExportToFTP. SFTP: FileName " + fileName, "");
                        ProcessEngine.LogActivity("ERROR :ExportToFTP. SFTP: " + ex.InnerException, "");
                        ProcessEngine.LogActivity("ERROR :ExportToFTP. SFTP: " + ex.Message, "");
                        // As with FTP, a failed SFTP upload makes the caller report FTPFailure.
                        isSucceeded = false;
                    }
                    finally
                    {
                        if (client != null)
                        {
                            client.Disconnect();
                        }
                    }

                    // Written to the console after every SFTP attempt, whether it succeeded or
                    // failed.
                    Console.WriteLine("OK");
                }
                // True when the destination needed no upload, or when the chosen upload path
                // finished without an exception.
                return isSucceeded;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// True when the SFTPKnownHostsFile setting's file (OpenSSH known_hosts lines: host, key
        /// type, Base64 key) lists this key for the host. A host it does not list yet is added with
        /// the key it shows first; a host listed with other keys is refused.
        /// </summary>
        private static bool IsKnownHostKey(string host, string key)
        {
            // The setting is read on every host key check, so a change to the configured path
            // takes effect on the next connection.
            string knownHostsFile = ConfigurationManager.AppSettings["SFTPKnownHostsFile"];
            // The file is read and may be appended within one lock, so two workers seeing a new
            // host at the same time cannot both add a line for it.
            lock (KnownHostsLocker)
            {
                // Each line is split on spaces and tabs. Lines with fewer than three fields are
                // skipped, the first field is split on commas into host names, and an exact match
                // on the host collects "<type> <key>". Fields after the third, such as a trailing
                // comment, are ignored.
                string[] hostKeys = (from line in (File.Exists(knownHostsFile) ? File.ReadAllLines(knownHostsFile) : new string[0])
                                     let fields = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                                     where fields.Length > 2 && fields[0].Split(',').Contains(host)
                                     select fields[1] + " " + fields[2]).ToArray();
                // Covers a missing file and a host with no lines. The key is appended as "<host>
                // <type> <key>", and this first connection is accepted.
                if (hostKeys.Length == 0)
                {
                    File.AppendAllText(knownHostsFile, host + " " + key + Environment.NewLine);
                    return true;
                }
                // The comparison is an exact string match, so the key type name and the Base64
                // text must both equal a stored pair.
                return hostKeys.Contains(key);
            }
        }

        /// <summary>
        /// Exports the data table to an Excel file through the Excel interop assembly.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="strFileName"></param>
        /// <param name="hasHeader"></param>
        private void ExportToExcelReflection(DataTable dt, string strFileName, bool hasHeader)
        {


            try
            {
                // The interop assembly is loaded from the process's current working directory, not
                // from the application folder. The path is joined with a backslash.
                Assembly assem = Assembly.LoadFile(Directory.GetCurrentDirectory() + "\\Microsoft.Office.Interop.Excel.dll");

                Type tApplication = assem.GetType("Microsoft.Office.Interop.Excel.ApplicationClass");
                Type tWorkbooks = assem.GetType("Microsoft.Office.Interop.Excel.WorkbookClass");
                Type tWorksheet = assem.GetType("Microsoft.Office.Interop.Excel.WorksheetClass");
                Type tRange = assem.GetType("Microsoft.Office.Interop.Excel.RangeClass");

                // Starts Excel through the interop ApplicationClass type. Excel must be installed
                // for CreateInstance to succeed.
                object objApplication = Activator.CreateInstance(tApplication);

                PropertyInfo pInfoVisible = tApplication.GetProperty("Visible");
                // Excel runs hidden, and alerts are off so that SaveAs and Close do not wait for a
                // prompt.
                pInfoVisible.SetValue(objApplication, false, null);

                PropertyInfo pInfoDisplayAlerts = tApplication.GetProperty("DisplayAlerts");
                pInfoDisplayAlerts.SetValue(objApplication, false, null);

                object objWorkbooks;

                PropertyInfo pInfoWorkbooks = tApplication.GetProperty("Workbooks");
                object objPInfoWorkbooks = pInfoWorkbooks.GetValue(objApplication, null);

                MethodInfo pInfoAdd = pInfoWorkbooks.PropertyType.GetMethod("Add");
                objWorkbooks = pInfoAdd.Invoke(objPInfoWorkbooks, new Object[] { Missing.Value });

                object objActiveSheet = objWorkbooks.GetType()
                    .InvokeMember("ActiveSheet", BindingFlags.GetProperty, null, objWorkbooks, null);

                // Excel rows are 1-based. With a header, row 1 is kept for column names and data
                // starts at row 2.
                int iRowNo = 1;

                if (hasHeader) iRowNo++;

                foreach (DataRow item in dt.Rows)
                {
                    for (int i = 1; i < dt.Columns.Count + 1; i++)
                    {
                        // The header cells are written while the first data row is being filled.
                        // An empty table therefore gets no header either.
                        if (iRowNo == 2 & hasHeader)
                        {
                            objActiveSheet.GetType()
                                        .InvokeMember("Cells", BindingFlags.SetProperty, null, objActiveSheet, new object[] { 1, i, dt.Columns[i - 1].ColumnName });
                        }

                        // Cells are set one at a time, using each value's text form, through the
                        // Cells property with row, column and value arguments.
                        objActiveSheet.GetType()
                            .InvokeMember("Cells", BindingFlags.SetProperty, null, objActiveSheet, new object[] { iRowNo, i, item[i - 1].ToString() });
                    }

                    iRowNo++;
                }

                // SaveAs receives only the file name. The remaining optional arguments are passed
                // as Missing, so Excel uses its defaults.
                objWorkbooks.GetType().InvokeMember("SaveAs", BindingFlags.InvokeMethod, null, objWorkbooks,
                       new Object[] 
                       { 
                        strFileName,System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value,System.Reflection.Missing.Value,
                        System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value
                       });

                objWorkbooks.GetType()
                                .InvokeMember("Close", BindingFlags.InvokeMethod, null, objWorkbooks,
                                    new object[] { Missing.Value, Missing.Value, Missing.Value });

                objWorkbooks = null;

                // Quit is called after the workbook is closed. The references are cleared before
                // the collections below.
                objApplication.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, objApplication, new object[] { });

                objApplication = null;

                // Collecting twice, with a wait for finalizers each time, lets the released COM
                // wrappers be finalized so that their Excel objects can be freed.
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a caller of this method cannot tell that
                // the workbook was not written.
                ProcessEngine.LogActivity("ERROR :StartExprotDataProcessing: " + ex.InnerException, "");
                ProcessEngine.LogActivity("ERROR :StartExprotDataProcessing: " + ex.Message, "");
            }


        }

        /// <summary>
        /// Generates an Excel 97-2003 file. When MS Excel is not installed the file is written through
        /// the OLE DB provider configured in the application settings, otherwise through Excel automation.
        /// </summary>
        /// <param name="dst"></param>
        /// <param name="strFileName"></param>
        /// <param name="hasHeader"></param>
        /// <returns></returns>
        private string GenerateExcel(DataTable dst, string strFileName, bool hasHeader)
        {

            try
            {
                // Logs the target file and header flag before choosing a path.
                ProcessEngine.DetailLogging("ProcessEngine.cs - GenerateExcel. Input Data - strFileName:" + strFileName + " ,hasHeader:" + hasHeader + "", "");
                // An empty table gets one blank row, so that both paths produce a sheet. This
                // changes the caller's DataTable.
                if (dst != null)
                {
                    if (dst.Rows != null && dst.Rows.Count < 1)
                    {
                        DataRow dr = dst.NewRow();
                        dst.Rows.Add(dr);
                    }
                }

                // The "IsMSExcelInstalled" entry in the ASP.NET runtime cache chooses the writer.
                // A missing entry leaves an empty string, which selects Excel automation.
                string strIsMSExcelInstalled = string.Empty;

                if (HttpRuntime.Cache.Get("IsMSExcelInstalled") != null)
                {
                    strIsMSExcelInstalled = (string)HttpRuntime.Cache.Get("IsMSExcelInstalled");
                }

                // Only "NO", in any case, selects the OLE DB path.
                if (strIsMSExcelInstalled.ToUpper() == "NO")
                {
                    try
                    {
                        // The provider setting is followed by the quoted extended properties
                        // setting and a semicolon. string.Format then puts strFileName into a {0}
                        // placeholder, so the file name reaches the connection string only if one
                        // of the settings contains that placeholder.
                        string cnString = string.Format(ConfigurationManager.AppSettings["MicrosoftJetProvider"] + "\"" + ConfigurationManager.AppSettings["MicrosoftJetProviderPropertiesxls"] + "\";", strFileName);

                        // Each sheet takes at most 65535 data rows on this path.
                        int xlSheetLimit = 65535;

                        // Calculate the total number of sheets required
                        int totalSheets = dst.Rows.Count / xlSheetLimit;

                        // A partly filled last sheet adds one. For example, 150000 rows give
                        // 150000 / 65535 = 2 full sheets plus a remainder of 18930, so 3 sheets.
                        // Because of the blank-row padding, at least one sheet is made.
                        if ((dst.Rows.Count) % xlSheetLimit > 0) totalSheets++;

                        // A new connection is opened for each sheet, and every connection points
                        // to the same file, so each CREATE TABLE adds a sheet to that workbook.
                        for (int sheetCount = 1; sheetCount <= totalSheets; sheetCount++)
                        {
                            // Open connection for each file
                            using (var myConnection = new OleDbConnection(cnString))
                            {
                                myConnection.Open();

                                var myCommand = new OleDbCommand();
                                myCommand.Connection = myConnection;

                                //create file
                                string cmdText = "CREATE TABLE [sheet" + sheetCount + "] ( ";

                                string sInsertColums = string.Empty;

                                // With a header, the DataTable column names become the sheet's
                                // column names, which the provider writes as the first row.
                                // Without one, generic names Column1 to ColumnN are used.
                                if (hasHeader)
                                {
                                    foreach (DataColumn column in dst.Columns)
                                    {
                                        sInsertColums = sInsertColums + "[" + column.ColumnName + "] String" + " ,";
                                    }
                                }
                                else
                                {
                                    for (int i = 1; i <= dst.Columns.Count; i++)
                                    {
                                        sInsertColums = sInsertColums + "Column" + i + " String" + " ,";
                                    }
                                }

                                // Removes the trailing comma. A table with no columns leaves an
                                // empty string here, and Substring(0, -1) throws.
                                sInsertColums = sInsertColums.Substring(0, sInsertColums.Length - 1);

                                cmdText = cmdText + sInsertColums + ");";


                                myCommand.CommandText = cmdText;
                                myCommand.ExecuteNonQuery();


                                // Insert data

                                for (int r = (sheetCount - 1) * xlSheetLimit; r < dst.Rows.Count; r++)
                                {
                                    // Stops at the first row of the next sheet. For example, sheet
                                    // 2 covers row indexes 65535 to 131069.
                                    if (r == (sheetCount * xlSheetLimit)) { break; }

                                    string insertCommand = string.Empty;

                                    // The column list is rebuilt identically for every row, using
                                    // the same naming rule as the CREATE TABLE above.
                                    insertCommand = "INSERT INTO [sheet" + sheetCount + "](";

                                    string strColumn = string.Empty;

                                    if (hasHeader)
                                    {

                                        foreach (DataColumn column in dst.Columns)
                                        {
                                            strColumn = strColumn + "" + ("[" + column.ColumnName + "]" + ",");
                                        }
                                    }
                                    else
                                    {
                                        for (int idx = 1; idx <= dst.Columns.Count; idx++)
                                        {
                                            strColumn = strColumn + "" + ("Column" + idx + ",");
                                        }
                                    }

                                    strColumn = strColumn.Substring(0, strColumn.Length - 1);

                                    insertCommand = insertCommand + strColumn + ")";

                                    string strData = string.Empty;

                                    strData = strData + " values (";

                                    // Parameters are positional "?" placeholders, one per value.
                                    // Clearing them first keeps each row's values from piling onto
                                    // the previous row's.
                                    myCommand.Parameters.Clear();
                                    foreach (var item in dst.Rows[r].ItemArray)
                                    {
                                        strData = strData + "?" + ",";
                                        // Every value is passed as its text form, so a DBNull cell
                                        // is inserted as an empty string.
                                        myCommand.Parameters.AddWithValue("?", item.ToString());
                                    }

                                    strData = strData.Substring(0, strData.Length - 1) + ")";

                                    insertCommand = insertCommand + strData;

                                    myCommand.CommandText = insertCommand;
                                    // One INSERT is executed per DataTable row, with no
                                    // transaction around the loop.
                                    myCommand.ExecuteNonQuery();

                                }

                                // Close comes before the using block's Dispose, which finishes the
                                // sheet before the next sheet's connection opens the file.
                                myConnection.Close();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors on the OLE DB path are logged and passed on, so the caller reports
                        // FAILURE.
                        ProcessEngine.LogActivity("ERROR : GenerateExcel " + ex.StackTrace, "");
                        ProcessEngine.LogActivity("ERROR : GenerateExcel " + ex.InnerException, "");
                        ProcessEngine.LogActivity("ERROR : GenerateExcel " + ex.Message, "");
                        throw;
                    }
                }
                else
                {
                    // Instantiate excel object.
                    object objApp_Workbook_Late = null;
                    // Every Excel object is held as a late-bound object, so the finally block can
                    // release each one through ReleaseObject, whichever step failed.
                    object objApp_Workbooks_Late = null;
                    object objSheets_Late = null;
                    object objApp_Worksheet_Late = null;
                    object objXlsOutput_Worksheet_Cells_Late = null;
                    object objApp = null;
                    object[] rngSetValues;
                    object xRetVal = null;
                    object objXlsOutput_Worksheet_Range_Late = null;
                    object objXlsOutput_Worksheet_Range_Borders_Late = null;
                    object objXlsOutput_Worksheet_Interior_Late = null;
                    object objXlsOutput_Worksheet_Font_Late = null;
                    object objXlsOutput_Worksheet_Rows_Late = null;
                    object[,] buffer = new object[1, 1];
                    object[,] datafileheader = new object[1, 1];
                    object objXlsOutput_Worksheet_Range_Cells_Late = null;
                    object excelVersion = null;
                    int iMaxExcelSize = 0;
                    string fileExtension;
                    int iPageCount = 0;
                    string sWorksheetLbl = string.Empty;
                    string sSheetRange = string.Empty;
                    string sHeaderDataTypes = string.Empty;
                    string sDateTimeDataTypes = string.Empty;
                    string sStringDataTypes = string.Empty;
                    string sCurrencyDataTypes = string.Empty;
                    string sStringFormatDataTypes = string.Empty;
                    string sDateTimeFormatDataTypes = string.Empty;
                    string sCurrencyFormatDataTypes = string.Empty;

                    try
                    {
                        // After the padding above, this holds for any non-null table. When it
                        // fails, nothing is written and the method returns an empty string.
                        if (dst != null && dst.Rows != null && dst.Rows.Count > 0)
                        {
                            // Falls back from TEMP to TMP to the application's startup folder when
                            // a variable is empty.
                            string env_TEMP = Environment.GetEnvironmentVariable("TEMP");
                            if (env_TEMP.Length == 0)
                            {
                                env_TEMP = Environment.GetEnvironmentVariable("TMP");
                                if (env_TEMP.Length == 0)
                                {
                                    env_TEMP = Application.StartupPath;
                                }
                            }
                            Type objClassType;
                            // Excel is created late-bound from its ProgID. If Excel is not
                            // registered, GetTypeFromProgID returns null, CreateInstance throws,
                            // and the catch below rethrows.
                            objClassType = Type.GetTypeFromProgID("Excel.Application");
                            objApp = Activator.CreateInstance(objClassType);
                            excelVersion = objApp.GetType()
                                            .InvokeMember("Version", BindingFlags.GetProperty, null, objApp, null);

                            // Version is read as text and converted to a number. Below 12, sheets
                            // hold 65535 rows. Otherwise the limit comes from ExcelSizeLimit.
                            if (Convert.ToDecimal(excelVersion) < 12) //MS Excel version is 2003 
                            {
                                iMaxExcelSize = 65535;
                            }
                            else
                            {
                                if (ConfigurationManager.AppSettings["ExcelSizeLimit"] != null && !string.IsNullOrEmpty(ConfigurationManager.AppSettings["ExcelSizeLimit"]))
                                    iMaxExcelSize = Convert.ToInt32(ConfigurationManager.AppSettings["ExcelSizeLimit"]);
                                else
                                    iMaxExcelSize = 1048575;

                                // A missing, empty or zero ExcelSizeLimit setting all end at
                                // 1048575 rows per sheet.
                                iMaxExcelSize = iMaxExcelSize == 0 ? 1048575 : iMaxExcelSize;
                            }

                            // For example, 2000000 rows with a limit of 1048575 give 1 full page
                            // plus a remainder, so 2 pages.
                            iPageCount = dst.Rows.Count / iMaxExcelSize;
                            if (dst.Rows.Count % iMaxExcelSize > 0) iPageCount++;

                            objApp_Workbooks_Late = objApp.GetType().InvokeMember("Workbooks", BindingFlags.GetProperty, null, objApp, null);
                            objApp_Workbook_Late = objApp_Workbooks_Late.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, objApp_Workbooks_Late, null);
                            objSheets_Late = objApp_Workbook_Late.GetType().InvokeMember("Worksheets", BindingFlags.GetProperty, null, objApp_Workbook_Late, null);
                            xRetVal = objSheets_Late.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, objSheets_Late, null);

                            // A new workbook may already hold several sheets. Only the shortfall
                            // is added, through the Count argument of Worksheets.Add, and surplus
                            // default sheets are left in the workbook.
                            if (Convert.ToInt32(xRetVal) < iPageCount)
                            {
                                rngSetValues = new object[3];
                                rngSetValues[0] = Missing.Value;
                                rngSetValues[1] = Missing.Value;
                                rngSetValues[2] = iPageCount - Convert.ToInt32(xRetVal);
                                xRetVal = objSheets_Late.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, objSheets_Late, rngSetValues);
                            }

                            // Create Header Colunn datatype
                            datafileheader = new object[1, dst.Columns.Count];

                            // The header row is built once as a one-row array and written in a
                            // single Value2 assignment to each page.
                            for (int col = 0; col < dst.Columns.Count; col++)
                            {
                                datafileheader[0, col] = dst.Columns[col].ColumnName.Trim();
                            }

                            // The header range spans row 1 from column A to the last column. For
                            // example, 5 columns give "A1:E1".
                            sHeaderDataTypes = string.Format("A1:{0}{1}", CalculateColumnLetter(dst.Columns.Count), 1);

                            // Builds two parallel lists per column type: comma-separated
                            // whole-column ranges such as "C:C", and "~"-separated number formats.
                            // The nth range pairs with the nth format when they are applied to
                            // each page.
                            for (int iCol = 0; iCol < dst.Columns.Count; iCol++)
                            {
                                string columnDataType = dst.Columns[iCol].DataType.Name;

                                string dataFormat = "";

                                if (columnDataType == "String")
                                {
                                    // dataFormat starts empty for every column, so string columns
                                    // get the text format "@".
                                    if (dataFormat.Length == 0) dataFormat = "@";
                                    string strCellAddressCol = CalculateColumnLetter(iCol + 1);
                                    sStringDataTypes = sStringDataTypes + strCellAddressCol + ":" + strCellAddressCol + ",";
                                    sStringFormatDataTypes = sStringFormatDataTypes + dataFormat + "~";

                                }
                                else if (columnDataType == "DateTime")
                                {
                                    // The default date-time format is used. The " tt" replacement
                                    // changes only formats that contain it.
                                    if (dataFormat.Length == 0) dataFormat = "MM/dd/yyyy HH:mm:ss";
                                    dataFormat = dataFormat.Replace(" tt", " AM/PM"); //Convert to Excel Format
                                    string strCellAddressCol = CalculateColumnLetter(iCol + 1);
                                    sDateTimeDataTypes = sDateTimeDataTypes + strCellAddressCol + ":" + strCellAddressCol + ",";
                                    sDateTimeFormatDataTypes = sDateTimeFormatDataTypes + dataFormat + "~";

                                }
                                else if (columnDataType == "Currency")
                                {
                                    // The C0, C1 and C3 codes select zero, one or three decimals.
                                    // Anything else, including the default, gives two.
                                    if (dataFormat.Length == 0) dataFormat = "$#,##0.00;($#,##0.00)";
                                    if (dataFormat.ToUpper() == "C0") dataFormat = "$#,##0;($#,##0)";
                                    else if (dataFormat.ToUpper() == "C1") dataFormat = "$#,##0.0;($#,##0.0)";
                                    else if (dataFormat.ToUpper() == "C3") dataFormat = "$#,##0.000;($#,##0.000)";
                                    else dataFormat = "$#,##0.00;($#,##0.00)";
                                    string strCellAddressCol = CalculateColumnLetter(iCol + 1);
                                    sCurrencyDataTypes = sCurrencyDataTypes + strCellAddressCol + ":" + strCellAddressCol + ",";
                                    sCurrencyFormatDataTypes = sCurrencyFormatDataTypes + dataFormat + "~";

                                }

                            }

                            // Formats to take off last characters
                            if (sStringDataTypes.Length > 0) sStringDataTypes = sStringDataTypes.Substring(0, sStringDataTypes.Length - 1);
                            if (sDateTimeDataTypes.Length > 0) sDateTimeDataTypes = sDateTimeDataTypes.Substring(0, sDateTimeDataTypes.Length - 1);
                            if (sCurrencyDataTypes.Length > 0) sCurrencyDataTypes = sCurrencyDataTypes.Substring(0, sCurrencyDataTypes.Length - 1);
                            if (sStringFormatDataTypes.Length > 0) sStringFormatDataTypes = sStringFormatDataTypes.Substring(0, sStringFormatDataTypes.Length - 1);
                            if (sDateTimeFormatDataTypes.Length > 0) sDateTimeFormatDataTypes = sDateTimeFormatDataTypes.Substring(0, sDateTimeFormatDataTypes.Length - 1);
                            if (sCurrencyFormatDataTypes.Length > 0) sCurrencyFormatDataTypes = sCurrencyFormatDataTypes.Substring(0, sCurrencyFormatDataTypes.Length - 1);

                            // Running state for the page loop: irowCount is the first DataTable
                            // row of the current page, and iRecordCount is its exclusive end.
                            string[] arSplitNumFmt;
                            int irowCount = 0;
                            int iRecordCount = 0;
                            // Pages map to sheets by position. Sheet i+1 is renamed DataSheet{i+1}
                            // and activated before the header, formats and data are written.
                            for (int i = 0; i < iPageCount; i++)
                            {
                                rngSetValues = new object[1];
                                rngSetValues[0] = i + 1;
                                objApp_Worksheet_Late = objSheets_Late.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, objSheets_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = "DataSheet" + (i + 1);
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Name", BindingFlags.SetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Activate", BindingFlags.InvokeMethod, null, objApp_Worksheet_Late, null);


                                // Write Headers
                                if (hasHeader)
                                {
                                    // The header is written to row 1 of every page, not only the
                                    // first.
                                    rngSetValues = new object[2];
                                    rngSetValues[0] = sHeaderDataTypes;
                                    rngSetValues[1] = Missing.Value;
                                    objXlsOutput_Worksheet_Range_Late = objApp_Worksheet_Late.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                    rngSetValues = new object[1];
                                    rngSetValues[0] = datafileheader;
                                    objXlsOutput_Worksheet_Range_Late.GetType().InvokeMember("Value2", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Late, rngSetValues);
                                }

                                if (sStringDataTypes.Length > 0)
                                {
                                    // The formats are applied to whole columns, so they also cover
                                    // cells below the data. Each range is selected, and the format
                                    // is then set on the application's Selection.
                                    arSplitNumFmt = sStringDataTypes.Split(',');
                                    string[] splitFmt = sStringFormatDataTypes.Split('~');
                                    for (int arsp = 0; arsp < arSplitNumFmt.Length; arsp++)
                                    {
                                        rngSetValues = new object[2];
                                        rngSetValues[0] = arSplitNumFmt[arsp];
                                        rngSetValues[1] = Missing.Value;
                                        objXlsOutput_Worksheet_Range_Late = objApp_Worksheet_Late.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                        xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Select", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Late, null);
                                        objXlsOutput_Worksheet_Range_Cells_Late = objApp_Worksheet_Late.GetType().InvokeMember("Selection", BindingFlags.GetProperty, null, objApp, null);
                                        rngSetValues = new object[1];
                                        rngSetValues[0] = splitFmt[arsp];
                                        xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("NumberFormat", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                    }
                                }

                                if (sDateTimeDataTypes.Length > 0)
                                {
                                    arSplitNumFmt = sDateTimeDataTypes.Split(',');
                                    string[] splitFmt = sDateTimeFormatDataTypes.Split('~');
                                    for (int arsp = 0; arsp < arSplitNumFmt.Length; arsp++)
                                    {
                                        rngSetValues = new object[2];
                                        rngSetValues[0] = arSplitNumFmt[arsp];
                                        rngSetValues[1] = Missing.Value;
                                        objXlsOutput_Worksheet_Range_Late = objApp_Worksheet_Late.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                        xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Select", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Late, null);
                                        objXlsOutput_Worksheet_Range_Cells_Late = objApp_Worksheet_Late.GetType().InvokeMember("Selection", BindingFlags.GetProperty, null, objApp, null);
                                        rngSetValues = new object[1];
                                        rngSetValues[0] = splitFmt[arsp];
                                        xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("NumberFormat", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                        rngSetValues = new object[1];
                                        // Date columns are also centered horizontally, after their
                                        // number format is set.
                                        rngSetValues[0] = -4108; //xlCenter
                                        xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("HorizontalAlignment", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                    }
                                }

                                if (sCurrencyDataTypes.Length > 0)
                                {
                                    arSplitNumFmt = sCurrencyDataTypes.Split(',');
                                    string[] splitFmt = sCurrencyFormatDataTypes.Split('~');
                                    for (int arsp = 0; arsp < arSplitNumFmt.Length; arsp++)
                                    {
                                        rngSetValues = new object[2];
                                        rngSetValues[0] = arSplitNumFmt[arsp];
                                        rngSetValues[1] = Missing.Value;
                                        objXlsOutput_Worksheet_Range_Late = objApp_Worksheet_Late.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                        xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Select", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Late, null);
                                        objXlsOutput_Worksheet_Range_Cells_Late = objApp_Worksheet_Late.GetType().InvokeMember("Selection", BindingFlags.GetProperty, null, objApp, null);
                                        rngSetValues = new object[1];
                                        rngSetValues[0] = splitFmt[arsp];
                                        xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("NumberFormat", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                    }
                                }

                                // iRecordCount is the exclusive end row of this page. For example,
                                // 150000 rows with limit 65535: page 1 gives 65535, page 2 gives
                                // 131070, and page 3 gives 131070 + 150000 % 65535 = 131070 +
                                // 18930 = 150000. A last page that is full also ends at the limit.
                                iRecordCount = (dst.Rows.Count - iRecordCount) >= iMaxExcelSize ? iMaxExcelSize * (i + 1) : iRecordCount + dst.Rows.Count % iMaxExcelSize;

                                // Create buffer
                                buffer = new object[iRecordCount, dst.Columns.Count];
                                // buffer has iRecordCount rows. Only its first icellCount rows are
                                // filled, starting at index 0, and the target range below covers
                                // just those rows, so Value2 takes them.
                                int icellCount = 0;
                                string colHeader = string.Empty;

                                for (int col = 0; col < dst.Columns.Count; col++)
                                {
                                    colHeader = dst.Columns[col].ColumnName.Trim();
                                    icellCount = 0;
                                    // Rows of this page only, from irowCount up to iRecordCount.
                                    // Values are read by the trimmed column name.
                                    for (int row = irowCount; row < iRecordCount; row++)
                                    {
                                        buffer[icellCount, col] = dst.Rows[row][colHeader];
                                        icellCount++;
                                    }
                                }

                                // With a header, data starts at row 2. For example, 65535 rows and
                                // 26 columns give "A2:Z65536". Without a header, the same data
                                // fills "A1:Z65535".
                                if (hasHeader)
                                    sSheetRange = string.Format("A2:{0}{1}", CalculateColumnLetter(dst.Columns.Count), (icellCount + 1));
                                else
                                    sSheetRange = string.Format("A1:{0}{1}", CalculateColumnLetter(dst.Columns.Count), (icellCount));
                                rngSetValues = new object[2];
                                rngSetValues[0] = sSheetRange;
                                rngSetValues[1] = Missing.Value;
                                objXlsOutput_Worksheet_Range_Late = objApp_Worksheet_Late.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = buffer;
                                objXlsOutput_Worksheet_Range_Late.GetType().InvokeMember("Value2", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Late, rngSetValues);

                                // The next page starts one full page further on, whatever this
                                // page held.
                                irowCount = (i + 1) * iMaxExcelSize;

                                //Calculte Cell Range
                                sWorksheetLbl = string.Format("A1:{0}{1}", CalculateColumnLetter(dst.Columns.Count), (icellCount + 1));
                                //Set Header alignment, font, size
                                if (hasHeader)
                                {
                                    // With a header, row 1 is selected and styled. Without one,
                                    // nothing new is selected, so the alignment and font below
                                    // apply to the sheet's current selection.
                                    rngSetValues = new object[2];
                                    rngSetValues[0] = "A1:" + CalculateColumnLetter(dst.Columns.Count) + 1;
                                    rngSetValues[1] = Missing.Value;
                                    objXlsOutput_Worksheet_Range_Late = objApp_Worksheet_Late.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                    xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Select", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Late, null);
                                }
                                // Reads the application's current Selection, which is the header
                                // row only when a header was written.
                                objXlsOutput_Worksheet_Range_Cells_Late = objApp_Worksheet_Late.GetType().InvokeMember("Selection", BindingFlags.GetProperty, null, objApp, null);
                                rngSetValues = new object[1];
                                rngSetValues[0] = -4108;//SheetCenter
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("HorizontalAlignment", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                objXlsOutput_Worksheet_Font_Late = objApp_Worksheet_Late.GetType().InvokeMember("Font", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, null);
                                if (hasHeader) //Set Font Color
                                {
                                    // Header font color, solid fill and fill color are set with
                                    // fixed values.
                                    rngSetValues = new object[1];
                                    rngSetValues[0] = -6784414;//Color
                                    xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Color", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Font_Late, rngSetValues);
                                    objXlsOutput_Worksheet_Interior_Late = objApp_Worksheet_Late.GetType().InvokeMember("Interior", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, null);

                                    rngSetValues = new object[1];
                                    rngSetValues[0] = 1; //Solid
                                    xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Pattern", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Interior_Late, rngSetValues);
                                    rngSetValues = new object[1];
                                    rngSetValues[0] = -4105;//Automatic
                                    xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("PatternColorIndex", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Interior_Late, rngSetValues);
                                    rngSetValues = new object[1];
                                    rngSetValues[0] = 16579574; //Background --> assign color to fill (F6FBFC)
                                    xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Color", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Interior_Late, rngSetValues);
                                }
                                // sWorksheetLbl spans from A1 to the last column, down to row
                                // icellCount + 1. Font, size and top alignment are applied to this
                                // whole area.
                                rngSetValues = new object[2];
                                rngSetValues[0] = sWorksheetLbl;
                                rngSetValues[1] = Missing.Value;
                                objXlsOutput_Worksheet_Range_Late = objApp_Worksheet_Late.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Select", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Late, null);
                                objXlsOutput_Worksheet_Range_Cells_Late = objApp_Worksheet_Late.GetType().InvokeMember("Selection", BindingFlags.GetProperty, null, objApp, null);
                                objXlsOutput_Worksheet_Font_Late = objApp_Worksheet_Late.GetType().InvokeMember("Font", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, null);
                                rngSetValues = new object[1];
                                rngSetValues[0] = "Segoe UI";//Font
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Name", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Font_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 8.5;//Size
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Size", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Font_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = -4160;//Text Top
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("VerticalAlignment", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                // Only the header row gets the smaller height. The data rows get
                                // theirs just below.
                                if (hasHeader)
                                {
                                    // Set rows Height
                                    rngSetValues = new object[1];
                                    rngSetValues[0] = "1:1";
                                    objXlsOutput_Worksheet_Rows_Late = objApp_Worksheet_Late.GetType().InvokeMember("Rows", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                    rngSetValues = new object[1];
                                    rngSetValues[0] = 12.50;
                                    xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("RowHeight", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Rows_Late, rngSetValues);
                                }

                                // Set rows to rows to Height
                                rngSetValues = new object[1];
                                // This applies row height from row 2 to the last row written on
                                // this sheet.
                                rngSetValues[0] = "2:" + (icellCount + 1);
                                objXlsOutput_Worksheet_Rows_Late = objApp_Worksheet_Late.GetType().InvokeMember("Rows", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 17.25;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("RowHeight", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Rows_Late, rngSetValues);

                                //Set the Borders
                                rngSetValues = new object[2];
                                // The same line style, color and weight are applied to six entries
                                // of the range's Borders collection, indexes 7 to 12, over the
                                // whole written area.
                                rngSetValues[0] = sWorksheetLbl;
                                rngSetValues[1] = Missing.Value;
                                objXlsOutput_Worksheet_Range_Late = objApp_Worksheet_Late.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Select", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Late, null);
                                objXlsOutput_Worksheet_Range_Cells_Late = objApp_Worksheet_Late.GetType().InvokeMember("Selection", BindingFlags.GetProperty, null, objApp, null);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 7;
                                objXlsOutput_Worksheet_Range_Borders_Late = objApp_Worksheet_Late.GetType().InvokeMember("Borders", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 1;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("LineStyle", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 13813183;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Color", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 2;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Weight", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 8;
                                objXlsOutput_Worksheet_Range_Borders_Late = objApp_Worksheet_Late.GetType().InvokeMember("Borders", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 1;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("LineStyle", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 13813183;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Color", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 2;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Weight", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 9;
                                objXlsOutput_Worksheet_Range_Borders_Late = objApp_Worksheet_Late.GetType().InvokeMember("Borders", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 1;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("LineStyle", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 13813183;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Color", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 2;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Weight", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 10;
                                objXlsOutput_Worksheet_Range_Borders_Late = objApp_Worksheet_Late.GetType().InvokeMember("Borders", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 1;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("LineStyle", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 13813183;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Color", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 2;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Weight", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 11;
                                objXlsOutput_Worksheet_Range_Borders_Late = objApp_Worksheet_Late.GetType().InvokeMember("Borders", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 1;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("LineStyle", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 13813183;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Color", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 2;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Weight", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 12;
                                objXlsOutput_Worksheet_Range_Borders_Late = objApp_Worksheet_Late.GetType().InvokeMember("Borders", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Cells_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 1;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("LineStyle", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 13813183;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Color", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                rngSetValues = new object[1];
                                rngSetValues[0] = 2;
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Weight", BindingFlags.SetProperty, null, objXlsOutput_Worksheet_Range_Borders_Late, rngSetValues);
                                // Auto-fits every column of the sheet, then selects A1 so that the
                                // sheet opens at the top.
                                objXlsOutput_Worksheet_Cells_Late = objApp_Worksheet_Late.GetType().InvokeMember("Cells", BindingFlags.GetProperty, null, objApp_Worksheet_Late, null);
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Select", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Cells_Late, null);
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("EntireColumn", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Cells_Late, null);
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("AutoFit", BindingFlags.GetProperty, null, xRetVal, null);
                                rngSetValues = new object[2];
                                rngSetValues[0] = "A1";
                                rngSetValues[1] = Missing.Value;
                                objXlsOutput_Worksheet_Range_Late = objApp_Worksheet_Late.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objApp_Worksheet_Late, rngSetValues);
                                xRetVal = objApp_Worksheet_Late.GetType().InvokeMember("Select", BindingFlags.GetProperty, null, objXlsOutput_Worksheet_Range_Late, null);
                            }


                            if (objApp != null)
                            {
                                // An existing file is deleted first, so SaveAs does not meet a
                                // file that is already there.
                                if (File.Exists(strFileName))
                                    File.Delete(strFileName);

                                fileExtension = Path.GetExtension(strFileName);

                                // An .xls target with Excel 12 or later is saved with the
                                // compatibility check and alerts turned off and an explicit file
                                // format argument. Any other case passes only the file name.
                                if (fileExtension == ".xls" && Convert.ToDecimal(excelVersion) >= 12)
                                {
                                    rngSetValues = new object[1];
                                    rngSetValues[0] = false;
                                    objApp_Workbook_Late.GetType().InvokeMember("CheckCompatibility", BindingFlags.SetProperty, null, objApp_Workbook_Late, rngSetValues);
                                    objApp.GetType().InvokeMember("DisplayAlerts", BindingFlags.SetProperty, null, objApp, rngSetValues);
                                    objApp_Workbook_Late.GetType().InvokeMember("SaveAs", BindingFlags.InvokeMethod, null, objApp_Workbook_Late, new Object[] { strFileName, 56, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value });
                                }
                                else
                                {
                                    rngSetValues = new object[1];
                                    rngSetValues[0] = strFileName;
                                    objApp_Workbook_Late.GetType().InvokeMember("SaveAs", BindingFlags.InvokeMethod, null, objApp_Workbook_Late, rngSetValues);
                                }
                                // The application is hidden and handed back from user control
                                // before Quit, so the process can end once the references are
                                // released.
                                rngSetValues = new object[1];
                                rngSetValues[0] = false;
                                objApp.GetType().InvokeMember("Visible", BindingFlags.SetProperty, null, objApp, rngSetValues);
                                objApp.GetType().InvokeMember("UserControl", BindingFlags.SetProperty, null, objApp, rngSetValues);
                                objApp.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, objApp, null);
                            }
                        }
                        // Every normal path returns an empty string. Errors leave the method as
                        // exceptions.
                        return string.Empty;
                    }
                    catch (Exception ex)
                    {
                        // Excel is told to quit even on failure, so no hidden instance is left
                        // running. The error is logged and passed on, so the caller reports FAILURE.
                        ProcessEngine.LogActivity("ERROR :GenerateExcel: " + ex.InnerException, "");
                        ProcessEngine.LogActivity("ERROR :GenerateExcel: " + ex.Message, "");
                        if (objApp != null)
                        {
                            objApp.GetType().InvokeMember("DisplayAlerts", BindingFlags.SetProperty, null, objApp, new object[] { false });
                            objApp.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, objApp, null);
                        }
                        throw;
                    }
                    finally
                    {
                        // The caller's DataTable is emptied and disposed here, on the automation
                        // path only. Nothing later in the xls branch of WriteExportDataToFile
                        // reads table 0 again.
                        dst.Clear();
                        dst.Dispose();
                        dst = null;
                        rngSetValues = null;
                        xRetVal = null;
                        buffer = new object[1, 1];
                        datafileheader = new object[1, 1];
                        // Each late-bound reference is released through Marshal.ReleaseComObject.
                        // The collection and finalizer wait then let the COM objects behind them
                        // be freed.
                        ReleaseObject(objApp_Workbook_Late);
                        ReleaseObject(objApp_Workbooks_Late);
                        ReleaseObject(objApp_Worksheet_Late);
                        ReleaseObject(objSheets_Late);
                        ReleaseObject(objXlsOutput_Worksheet_Range_Late);
                        ReleaseObject(objXlsOutput_Worksheet_Cells_Late);
                        ReleaseObject(objXlsOutput_Worksheet_Range_Cells_Late);
                        ReleaseObject(objXlsOutput_Worksheet_Interior_Late);
                        ReleaseObject(objXlsOutput_Worksheet_Font_Late);
                        ReleaseObject(objXlsOutput_Worksheet_Rows_Late);
                        ReleaseObject(objXlsOutput_Worksheet_Range_Borders_Late);
                        ReleaseObject(objApp);
                        System.GC.Collect();
                        System.GC.WaitForPendingFinalizers();
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Errors from either path reach WriteExportDataToFile, whose catch reports
                // FAILURE.
                throw ex;
            }

        }

        /// <summary>
        /// Releases a COM object.
        /// </summary>
        /// <param name="obj"></param>
        void ReleaseObject(object obj)
        {
            // Errors from ReleaseComObject are swallowed, so one failed release does not stop the
            // remaining releases in GenerateExcel's finally block.
            try
            {
                ProcessEngine.DetailLogging("ProcessEngine.cs - ReleaseObject.", "");
                if (obj != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                obj = null;
            }
            catch (Exception)
            {
                obj = null;
            }
            finally
            {
                // A full collection runs after every release, whether it succeeded or not.
                System.GC.Collect();
            }
        }


        /// <summary>
        /// Turns a 1-based column number into Excel letters. Numbers 1 to 26 give "A" to "Z". Above
        /// that, the first letter comes from (n - 1) / 26 - 1 and the second from (n - 1) % 26. For
        /// example, 28 gives "AB" and 702 gives "ZZ". From 703 on, the first Substring index
        /// reaches 26 and throws.
        /// </summary>
        private string CalculateColumnLetter(int colIndex)
        {
            try
            {
                string colstr = string.Empty;
                string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

                int letterCount = letters.Length;

                if (colIndex > letterCount)
                {
                    colstr = letters.Substring((colIndex - 1) / letterCount - 1, 1);
                }
                colstr += letters.Substring((colIndex - 1) % letterCount, 1);

                return colstr;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Maps a type name to a .NET format string: "Currency" gives "c", "Double" and "Decimal"
        /// give "#.#0", and any other name gives an empty string.
        /// </summary>
        internal static string GetColumnFormat(string dataType)
        {
            try
            {
                string strColumnDataFormat = string.Empty;

                switch (dataType)
                {
                    case "Currency":
                        strColumnDataFormat = "c";
                        break;
                    case "Double":
                    case "Decimal":
                        strColumnDataFormat = "#.#0";
                        break;
                }

                return strColumnDataFormat;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes the Excel XLSX output using the XML formats.
        /// </summary>
        /// <param name="dtData">Source Data</param>
        /// <param name="strFileName">The Filename to output the XLSX content to.</param>
        /// <param name="hasHeader">Boolean value that specifies if the Header Row should be written</param>
        public void WriteOpenXml(DataTable dtData, string strFileName, bool hasHeader, object[] dataSplitDetails = null)
        {
            try
            {
                // Works in three passes over the file. The first creates the workbook with styles
                // and a template sheet. The second streams the data rows into one or more sheets
                // copied from the template. The third rewrites each sheet with column widths.
                ProcessEngine.DetailLogging("ProcessEngine.cs - WriteOpenXml. Input Data - strFileName:" + strFileName + " ,hasHeader:" + hasHeader + "",
                        "");
                // We can't create the Excel document with zero rows - So we insert a blank row.
                if (dtData != null)
                {
                    if (dtData.Rows != null && dtData.Rows.Count < 1)
                    {
                        DataRow dr = dtData.NewRow();
                        dtData.Rows.Add(dr);
                    }
                }
                // Define the internal id that we will use to reference the Template Sheet later.
                string templateSheetPartId = "wspTemplate";

                //Declare variables
                WorksheetPart templatePart = null;
                // Starts at 0, so the template sheet gets id 0 and the name DataSheet0. Data
                // sheets then get 1, 2 and so on, and without splitting they are named DataSheet1,
                // DataSheet2 and so on, the names the width pass looks up.
                uint worksheetNumber = 0;

                // Maps each data sheet's name to its relationship id. Add throws on a repeated
                // name, for example two split values that are both longer than 30 characters and
                // share their first 27.
                Dictionary<string, string> sheetGrpNameIdList = new Dictionary<string, string>();

                // Per-sheet maximum text length for each column, in characters, gathered while
                // rows are written and turned into column widths in the third pass.
                Dictionary<string, int[]> sheetsColWidthList = new Dictionary<string, int[]>();

                string cellType = string.Empty;
                string cellValue = string.Empty;
                // The width recorded for date columns. It is set in the date branch and compared
                // with the running maximum.
                int colWidth = 10;
                bool isDataSplitEnabled = false;

                string dataSplitColumn = string.Empty;
                string dataSplitOrder = string.Empty;

                
                // Create a blank WorkBook
                using (SpreadsheetDocument document = SpreadsheetDocument.Create(strFileName, SpreadsheetDocumentType.Workbook))
                {
                    //Generate excel file version
                    FileVersion fileVersion = new FileVersion();
                    // The file version is appended only when a new Workbook element is created
                    // below.
                    fileVersion.ApplicationName = "Microsoft Office Excel";

                    // Create the Workbook and Sheets.
                    WorkbookPart workbookPart = document.WorkbookPart;


                    // A newly created package has no workbook part, so one is added. Its Workbook
                    // is then null, and it is built below.
                    if (workbookPart == null)
                    {
                        workbookPart = document.AddWorkbookPart();
                    }

                    // The StyleIndex values used later (5 for data, 6 for header, 7 to 9 for dates
                    // and 10 to 13 for currency) are positions in this stylesheet's CellFormats
                    // list.
                    WorkbookStylesPart workbookStylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
                    workbookStylesPart.Stylesheet = GenerateXLStyleSheet();
                    workbookStylesPart.Stylesheet.Save();

                    //Create workbook object
                    Workbook workbook = workbookPart.Workbook;

                    //Create new workbook if it is not available
                    if (workbook == null)
                    {
                        workbook = new Workbook();
                        //Append excel file version to workbook
                        workbook.Append(fileVersion);

                        Sheets sheets = new Sheets();
                        workbook.Append(sheets);
                        workbookPart.Workbook = workbook;
                    }

                    // Create the template part to base new data sheets off, and
                    // We only need to create a template part if it doesn't already exist.
                    if (workbookPart.WorksheetParts.Count() == 0)
                    {
                        // A new file has no worksheet parts, so the template is added under the
                        // fixed id "wspTemplate". This lets the later passes find it again with
                        // GetPartById.
                        templatePart = workbookPart.AddNewPart<WorksheetPart>(templateSheetPartId);
                    }
                    else
                    {
                        templatePart = workbookPart.GetPartById(templateSheetPartId) as WorksheetPart;
                    }

                    // The template carries the sheet view with the frozen pane. Every data sheet
                    // is streamed from it, so each one freezes its first row, with or without a
                    // header.
                    Worksheet worksheet = new Worksheet();
                    templatePart.Worksheet = worksheet;

                    Pane pane = new Pane();
                    //Freeez first row
                    pane.State = PaneStateValues.Frozen;
                    // One frozen row at the top, with scrolling starting at A2.
                    pane.VerticalSplit = 1D;
                    pane.TopLeftCell = "A2";

                    //Add Freeze pan first row sheet
                    SheetView sheetView = new SheetView();
                    sheetView.WorkbookViewId = 0U;
                    sheetView.AppendChild(pane);

                    //Add Sheet to Worksheet
                    worksheet.SheetViews = new SheetViews();
                    worksheet.SheetViews.Append(sheetView);
                    // Create a Sheet and add our Template Part to it. The template is used later on
                    // to create the data sheets.
                    Sheet sheet = new Sheet() { Name = "DataSheet" + worksheetNumber, SheetId = worksheetNumber, Id = templateSheetPartId };
                    worksheetNumber++;

                    // Now create the start of this Worksheet Part so that we can Append
                    // our namespaces within the Sheet Data (needed for OpenXmlWriter)

                    SheetData sheetDataTemp = new SheetData();
                    // An empty SheetData is the point where the second pass swaps in the data rows
                    // while copying the template.
                    worksheet.Append(sheetDataTemp);

                    // Add the Sheet to the Workbook
                    workbook.Sheets.AppendChild(sheet);

                    // Save and close
                    templatePart.Worksheet.Save();
                    // Saving here and closing the document flushes the parts, so the file can be
                    // reopened for streaming below.
                    document.WorkbookPart.Workbook.Save();
                }


                // Counted before any split. The grouped tables are copies with the same columns,
                // so this count holds for every sheet.
                int noOfColumns = dtData.Columns.Count;

                Columns excelCols = null;
                int[] arrColWidth = new int[noOfColumns];

                // Column letters are computed once from 0-based indexes and reused for every cell
                // reference. For example, index 27 gives "AB".
                string[] excelColumnNames = new string[noOfColumns];

                for (int n = 0; n < noOfColumns; n++)
                {
                    excelColumnNames[n] = GetExcelColumnName(n);
                }

                // Re-open the Excel Workbook
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(strFileName, true))
                {
                    // The template part is looked up again by its fixed id, because part objects
                    // from the closed document cannot be reused.
                    WorkbookPart workbookPart = document.WorkbookPart;
                    templatePart = workbookPart.GetPartById(templateSheetPartId) as WorksheetPart;

                    //Declare variables
                    WorksheetPart worksheetPart = null;
                    string relationshipId = string.Empty;
                    string sheetName = string.Empty;

                    OpenXmlReader reader = null;
                    OpenXmlWriter writer = null;

                    // iRowCount is the row position within the current sheet. iTotalRowCount
                    // counts rows written across all sheets, and the outer loop below stops once
                    // it reaches the table's row count.
                    int iRowCount = 0;
                    int iTotalRowCount = 0;

                    // Split document data if it is enabled
                    isDataSplitEnabled = Convert.ToBoolean(dataSplitDetails[0]);
                    // dataSplitDetails must be a non-null array of three elements. Both calls in
                    // WriteExportDataToFile pass one.
                    dataSplitColumn = dataSplitDetails[1].ToString();
                    dataSplitOrder = dataSplitDetails[2].ToString();

                    if (dtData != null)
                    {
                        List<DataTable> sortedDataTables = new List<DataTable>();
                        if(isDataSplitEnabled)
                        {
                            // Order "0" sorts ascending and "1" sorts descending. Any other value
                            // keeps the original row order, but rows are still grouped.
                            if (dataSplitOrder == "0")
                            {
                                var query =
                                            from d in dtData.AsEnumerable()
                                            orderby d[dataSplitColumn] ascending
                                            select d;
                                // CopyToDataTable rather than AsDataView().ToTable(): Mono has no AsDataView.
                                dtData = query.CopyToDataTable();
                            }
                            else if (dataSplitOrder == "1")
                            {
                                var query =
                                            from d in dtData.AsEnumerable()
                                            orderby d[dataSplitColumn] descending
                                            select d;
                                dtData = query.CopyToDataTable();
                            }

                            // Each group of equal split values becomes one DataTable and, below,
                            // one sheet.
                            if (dtData.Columns[dataSplitColumn].DataType == typeof(string))
                            {
                                    // GroupBy keeps groups in the order their first rows appear,
                                    // so after sorting, the sheets follow the sort order. Each
                                    // group is copied into its own DataTable.
                                    sortedDataTables = (
                                        from d in dtData.AsEnumerable()
                                            group d by d.Field<string>
                                            (
                                                dataSplitColumn
                                            )
                                            into g
                                            select g.CopyToDataTable()
                                    ).ToList();
                            } else if(dtData.Columns[dataSplitColumn].DataType == typeof(Int32))
                            {
                                sortedDataTables = (
                                        from d in dtData.AsEnumerable()
                                            group d by d.Field<int>
                                            (
                                                dataSplitColumn
                                            )
                                            into g
                                            select g.CopyToDataTable()
                                    ).ToList();
                            }
                            else
                            {
                                sortedDataTables = (
                                        from d in dtData.AsEnumerable()
                                            group d by d[dataSplitColumn]
                                            into g
                                            select g.CopyToDataTable()
                                    ).ToList();
                            }

                        }
                        else
                        {
                            // Without splitting, the whole table is the single source, and it may
                            // spread over several sheets when it exceeds the row cap.
                            sortedDataTables.Add(dtData);
                        }

                        // With splitting, one pass over the groups writes every row, and the loop
                        // ends. Without it, a pass stops at the row cap, and the next pass
                        // continues on a new sheet from iTotalRowCount.
                        while (dtData.Rows.Count > iTotalRowCount)
                        {
                            foreach(DataTable sortedDataTable in sortedDataTables)
                            {
                                if (isDataSplitEnabled)
                                {
                                    // With splitting, every group starts a fresh sheet.
                                    iRowCount = 0;
                                }
                                if (iRowCount == 0)
                                {
                                    // A new sheet needs a new worksheet part, and its relationship
                                    // id ties the Sheet entry to that part.
                                    worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                                    relationshipId = workbookPart.GetIdOfPart(worksheetPart);
                                    if (isDataSplitEnabled)
                                    {
                                        sheetName = sortedDataTable.Rows[0][dataSplitColumn].ToString();
                                        // An empty split value names its sheet DataSheet1.
                                        sheetName = sheetName == String.Empty ? "DataSheet1" : sheetName;
                                        // Names longer than 30 characters are cut to 27 characters
                                        // plus "...", so they are 30 characters long. For example,
                                        // a 40-character value keeps its first 27 characters.
                                        if (sheetName.Length > 30)
                                        {
                                            sheetName = sheetName.Substring(0, 27) + "...";
                                        }
                                    }
                                    else
                                        sheetName = "DataSheet" + worksheetNumber;

                                    // The third pass uses these keys to find each part again, so
                                    // its naming rules must give the same names as this one.
                                    sheetGrpNameIdList.Add(sheetName, relationshipId);

                                    // Sheet ids continue from 1, since the template took 0.
                                    Sheet sheet = new Sheet() { Name = sheetName, SheetId = worksheetNumber, Id = relationshipId };
                                    workbookPart.Workbook.Sheets.AppendChild(sheet);
                                    worksheetNumber++;

                                    // The template's XML is streamed into the new part element by
                                    // element. SheetData is replaced by the rows written below.
                                    reader = OpenXmlReader.Create(templatePart);
                                    writer = OpenXmlWriter.Create(worksheetPart);
                                }

                                // A single Row object is reused. Its RowIndex and height are
                                // changed before each WriteStartElement, which writes the
                                // element's current attributes.
                                Row r = new Row();

                                while (reader.Read())
                                {
                                    if (reader.ElementType == typeof(SheetData))
                                    {
                                        // The template's SheetData end tag is skipped, because the
                                        // writer closes SheetData itself after the rows.
                                        if (reader.IsEndElement)
                                            continue;

                                        writer.WriteStartElement(new SheetData());

                                        // Write Column Header
                                        if (hasHeader)
                                        {
                                            // A new sheet starts with iRowCount at 0, so the
                                            // header lands in row 1, matching the "1" in its cell
                                            // references.
                                            r.RowIndex = (UInt32)(iRowCount + 1);
                                            r.Height = 12.6;
                                            r.CustomHeight = true;
                                            writer.WriteStartElement(r);

                                            // A temporary table holding each column's text form
                                            // and data type. Only the text, column 0, is written
                                            // as the header cell.
                                            DataTable dtTempColHeaders = new DataTable();

                                            dtTempColHeaders.Columns.Add("FieldName");
                                            dtTempColHeaders.Columns.Add("DataType");

                                            for (int iCol = 0; iCol < sortedDataTable.Columns.Count; iCol++)
                                            {
                                                DataRow drTemp = dtTempColHeaders.NewRow();
                                                drTemp["FieldName"] = sortedDataTable.Columns[iCol];
                                                drTemp["DataType"] = sortedDataTable.Columns[iCol].DataType;
                                                dtTempColHeaders.Rows.Add(drTemp);
                                            }

                                            int icellCount = 0;
                                            foreach (DataRow drCell in dtTempColHeaders.Rows)
                                            {
                                                Cell oCell = new Cell();
                                                oCell.CellReference = excelColumnNames[icellCount] + 1;
                                                oCell.DataType = CellValues.InlineString;
                                                oCell.InlineString = new InlineString() { Text = new Text() { Text = drCell[0].ToString() } };
                                                // Style 6 is the header format: header font, header
                                                // fill, border and centered text.
                                                oCell.StyleIndex = 6;
                                                // Header text length is included in the column's
                                                // width, so a long header widens its column even
                                                // when the data is short.
                                                if (drCell[0].ToString().Length > arrColWidth[icellCount])
                                                {
                                                    arrColWidth[icellCount] = drCell[0].ToString().Length;
                                                }
                                                writer.WriteElement(oCell);
                                                icellCount++;
                                            }
                                            writer.WriteEndElement();
                                        }

                                        // Index into the source table. On a continuation sheet
                                        // without splitting, it resumes where the previous sheet
                                        // stopped. For example, after a full first sheet of
                                        // 1048575 rows, the next sheet starts at index 1048575.
                                        int rowCount = 0; // Actual number of rows written to the page. (used to skip rows by index)

                                        if (iTotalRowCount == 0)
                                            rowCount = 0;
                                        else
                                        {
                                            if (iTotalRowCount > 0)
                                            {
                                                rowCount = iTotalRowCount;
                                            }
                                        }

                                        // Insert Data Rows by row
                                        if (isDataSplitEnabled)
                                        {
                                            // Each group's table is read from its own first row.
                                            rowCount = 0;
                                        }
                                        // The loop body runs before the test, so at least one row
                                        // is written. The blank-row padding and non-empty groups
                                        // keep Rows[0] valid.
                                        do
                                        {
                                            // With a header, data rows are shifted down by one.
                                            if (hasHeader)
                                                r.RowIndex = (UInt32)(iRowCount + 2);
                                            else
                                                r.RowIndex = (UInt32)(iRowCount + 1);

                                            r.Height = 17.25;
                                            r.CustomHeight = true;

                                            //Insert Row
                                            writer.WriteStartElement(r);

                                            // For each row, create all the column objects.
                                            for (int i = 0; i < sortedDataTable.Columns.Count; i++)
                                            {
                                                Cell newCell = new Cell();
                                                newCell.StyleIndex = 5;

                                                if (hasHeader)
                                                    newCell.CellReference = excelColumnNames[i] + (iRowCount + 2);
                                                else
                                                    newCell.CellReference = excelColumnNames[i] + (iRowCount + 1);

                                                // The runtime type name, such as "System.Int32",
                                                // decides the branch. A DBNull cell is written as an
                                                // empty cell that has only its style and reference.
                                                cellType = sortedDataTable.Rows[rowCount][i].GetType().ToString();
                                                cellValue = sortedDataTable.Rows[rowCount][i].ToString();
                                                string strDataFormat = string.Empty;

                                                if (sortedDataTable.Rows[rowCount][i] != DBNull.Value)
                                                {
                                                    if (cellType == "System.DateTime")
                                                    {
                                                        // A date round-trips through its text form and
                                                        // DateTime.Parse, then is stored as an OLE
                                                        // Automation serial number without a cell data type.
                                                        // The date number format of the chosen style
                                                        // displays it.
                                                        newCell.CellValue = new CellValue(DateTime.Parse(cellValue).ToOADate().ToString());

                                                        // strDataFormat is still empty at this point, so the
                                                        // third branch is the one taken: style 7 and width
                                                        // 10.
                                                        if (strDataFormat.ToUpper().IndexOf(" TT") > -1) //Date and Time Stamped
                                                        {
                                                            newCell.StyleIndex = 9;
                                                            colWidth = 22;
                                                        }
                                                        else if (strDataFormat.ToUpper().IndexOf("MM/YYYY") > -1) //MMYYYY
                                                        {
                                                            newCell.StyleIndex = 8;
                                                            colWidth = 7;
                                                        }
                                                        else
                                                        {
                                                            newCell.StyleIndex = 7;
                                                            colWidth = 10;
                                                        }

                                                        if (colWidth > arrColWidth[i])
                                                        {
                                                            arrColWidth[i] = colWidth;
                                                        }
                                                    }
                                                    else if (cellType == "System.Decimal" || cellType == "System.Int32" || cellType == "System.Int16")
                                                    {
                                                        // Decimal, Int32 and Int16 values are written as
                                                        // numbers using their text form. Other numeric
                                                        // types, such as Int64 or Double, fall through to
                                                        // inline strings.
                                                        newCell.DataType = CellValues.Number;
                                                        newCell.CellValue = new CellValue(cellValue);

                                                        if (cellValue.Length > arrColWidth[i])
                                                        {
                                                            arrColWidth[i] = cellValue.Length;
                                                        }

                                                    }
                                                    else if (cellType == "Currency") //Currency Type Fields
                                                    {
                                                        newCell.DataType = CellValues.Number;
                                                        newCell.CellValue = new CellValue(cellValue);

                                                        strDataFormat = "C2";
                                                        if (strDataFormat.ToUpper() == "C0")
                                                        {
                                                            newCell.StyleIndex = 11;
                                                        }
                                                        else if (strDataFormat.ToUpper() == "C1")
                                                        {
                                                            newCell.StyleIndex = 12;
                                                        }
                                                        else if (strDataFormat.ToUpper() == "C3")
                                                        {
                                                            newCell.StyleIndex = 13;
                                                        }
                                                        else
                                                        {
                                                            newCell.StyleIndex = 10;
                                                        }

                                                        if (cellValue.Length > arrColWidth[i])
                                                        {
                                                            arrColWidth[i] = cellValue.Length;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Every other type is written as an inline string,
                                                        // so no shared string table is needed.
                                                        newCell.DataType = CellValues.InlineString;
                                                        newCell.InlineString = new InlineString() { Text = new Text() { Text = cellValue } };

                                                        if (cellValue.Length > arrColWidth[i])
                                                        {
                                                            arrColWidth[i] = cellValue.Length;
                                                        }
                                                    }

                                                }

                                                writer.WriteElement(newCell);
                                            }


                                            // End of Row
                                            writer.WriteEndElement();

                                            // New Row
                                            iTotalRowCount = iTotalRowCount + 1;
                                            // The sheet is capped at 1048575 data rows. At the
                                            // cap, iRowCount resets to 0, which starts a new
                                            // sheet, and the loop exits without advancing
                                            // rowCount, because iTotalRowCount already records the
                                            // position.
                                            if ((iRowCount + 1) == 1048575)
                                            {
                                                iRowCount = 0;
                                                break;
                                            }
                                            else
                                                iRowCount++;

                                            // Advances only when the sheet continues. The cap
                                            // branch above leaves rowCount unchanged.
                                            rowCount++;

                                        }
                                        while (sortedDataTable.Rows.Count > rowCount);

                                        // End of Sheet Data
                                        writer.WriteEndElement();

                                    }
                                    else
                                    {
                                        // Every other template element, including the sheet view
                                        // with the frozen pane, is copied as start and end tags
                                        // with its attributes.
                                        if (reader.IsStartElement)
                                        {
                                            writer.WriteStartElement(reader);
                                        }
                                        else if (reader.IsEndElement)
                                        {
                                            writer.WriteEndElement();
                                        }
                                    }
                                }

                                // Closing the writer finishes the part's XML before the next sheet
                                // gets its own writer.
                                reader.Close();
                                writer.Close();

                                // Width arrays are keyed by sheet name, so a repeated sheet name
                                // throws here, as it does for the id map.
                                sheetsColWidthList.Add(sheetName, arrColWidth);

                                // Each sheet measures its widths from zero.
                                arrColWidth = new int[noOfColumns];
                            }
                        }
                    }

                    // The template is found by its fixed relationship id and removed along with
                    // its part, so only data sheets remain in the workbook.
                    Sheet templateSheet = workbookPart.Workbook.Descendants<Sheet>().Where(s => s.Id.Value.Equals(templateSheetPartId)).First();

                    // Delete the Template Part.
                    workbookPart.DeletePart(templatePart);
                    workbookPart.Workbook.Sheets.RemoveChild(templateSheet);
               }
                

                //Set Auto Fit for sheets
                double maxWidth = 0;
                System.Drawing.Size sz;
                // MeasureTextLocker keeps measuring on one thread at a time across concurrent
                // exports.
                lock (MeasureTextLocker)
                {
                    System.Drawing.Font stringFont = new System.Drawing.Font("Segoe UI", 8.5f);
                    sz = System.Windows.Forms.TextRenderer.MeasureText("0", stringFont);
                }
                // The measured width of "0" is divided by 7, adjusted by 18/256, raised by 0.2 and
                // rounded to two decimals. For example, a 14-pixel width gives 2, then 1.9296875,
                // then 2.13.
                double digitSize = (double)sz.Width / 7;
                digitSize = ((digitSize * 256) - 18) / 256;
                digitSize = (double)decimal.Round((decimal)digitSize + 0.2m, 2);

                // Re-open the Excel Workbook
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(strFileName, true))
                {
                    //Declare variables
                    WorkbookPart workbookPart = document.WorkbookPart;

                    DataTable dtTabName = null;
                    string tabName = string.Empty;

                    // Distinct split values taken from the sorted table. Each row is named with
                    // the same empty and length rules as in the second pass, so it finds the same
                    // dictionary keys.
                    if (isDataSplitEnabled)
                    {
                        DataView dataView = dtData.DefaultView;
                        dtTabName = dataView.ToTable(true, dataSplitDetails[1].ToString());
                    }
                    
                    // Every data sheet is rewritten into a new part that holds a Columns element.
                    // The Sheet entry is then pointed at the new part, and the old part is
                    // deleted.
                    for (int i = 0; i < sheetGrpNameIdList.Count; i++)
                    {
                        WorksheetPart worksheetPart = null;
                        WorksheetPart sheetPartToInsert;

                        if (isDataSplitEnabled)
                        {
                            tabName = dtTabName.Rows[i][dataSplitDetails[1].ToString()].ToString();
                            tabName = tabName == String.Empty ? "DataSheet1" : tabName;
                            if (tabName.Length > 30)
                            {
                                tabName = tabName.Substring(0, 27) + "...";
                            }
                            worksheetPart = workbookPart.GetPartById(sheetGrpNameIdList[tabName]) as WorksheetPart;
                        }
                        else
                        {
                            // Without splitting, the sheets were named DataSheet1, DataSheet2 and
                            // so on, in creation order, so position i maps to DataSheet{i+1}.
                            worksheetPart = workbookPart.GetPartById(sheetGrpNameIdList["DataSheet" + (i + 1)]) as WorksheetPart;
                        }

                        // The old part's id is used below to find the Sheet entry that points to
                        // it.
                        string originalSheetId = workbookPart.GetIdOfPart(worksheetPart);

                        // Create a new worksheet part, and copy the data in.
                        sheetPartToInsert = workbookPart.AddNewPart<WorksheetPart>();
                        string relationshipId = workbookPart.GetIdOfPart(sheetPartToInsert);

                        //Declare Columns collection
                        excelCols = new Columns();

                        int[] sheetWidthArr = null;

                        if (isDataSplitEnabled)
                        {
                            tabName = dtTabName.Rows[i][dataSplitDetails[1].ToString()].ToString();
                            tabName = tabName == String.Empty ? "DataSheet1" : tabName;
                            if (tabName.Length > 30)
                            {
                                tabName = tabName.Substring(0, 27) + "...";
                            }
                            // The width array gathered for this sheet in the second pass is looked
                            // up under the same name.
                            sheetWidthArr = sheetsColWidthList[tabName];
                        }
                        else
                        {
                            sheetWidthArr = sheetsColWidthList["DataSheet" + (i + 1)];
                        }

                        for (int arCnt = 0; arCnt < sheetWidthArr.Length; arCnt++)
                        {
                            // Converts characters to a column width: characters times digit width
                            // plus 9, divided by the digit width and truncated to 1/256. For
                            // example, 10 characters at 2.13 give 30.3 / 2.13 = 14.2254, stored as
                            // 14.22265625.
                            maxWidth = Math.Truncate(((((double)sheetWidthArr[arCnt] * digitSize) + 5 + 4) / digitSize) * 256) / 256;
                            excelCols.Append(new Column() { Min = (UInt32)(arCnt + 1), Max = (UInt32)(arCnt + 1), BestFit = true, CustomWidth = true, Width = maxWidth });
                        }

                        // Declare and obtain data and metadata from requried parts in source document.
                        OpenXmlReader reader = OpenXmlReader.Create(worksheetPart);
                        // A streaming reader over the old part and a writer over the new part, so
                        // the rows are copied without loading the whole sheet.
                        OpenXmlWriter writer = OpenXmlWriter.Create(sheetPartToInsert);

                        while (reader.Read())
                        {
                            if (reader.ElementType == typeof(Row))
                            {
                                // Each row is loaded and written whole, which copies its cells
                                // unchanged.
                                writer.WriteElement(reader.LoadCurrentElement());
                            }
                            else if (reader.ElementType == typeof(SheetData))
                            {
                                if (reader.IsEndElement)
                                    continue;

                                // The Columns element is written just before SheetData, where the
                                // worksheet schema expects column definitions.
                                writer.WriteElement(excelCols);
                                writer.WriteStartElement(new SheetData());
                            }
                            else
                            {
                                if (reader.IsStartElement)
                                {
                                    writer.WriteStartElement(reader);
                                }
                                else if (reader.IsEndElement)
                                {
                                    writer.WriteEndElement();
                                }
                            }

                        }

                        // End of Sheet Data
                        writer.WriteEndElement();

                        // Close the XMLReader and XMLWriter
                        reader.Close();
                        writer.Close();


                        // Swap the Relationship IDs on the newly created worksheet,
                        // and remove the old worksheet part.
                        Sheet sheet = workbookPart.Workbook.Descendants<Sheet>().Where(s => s.Id.Value.Equals(originalSheetId)).First();
                        // Only the relationship id changes, so the sheet keeps its name, id and
                        // tab position while its content now comes from the new part.
                        sheet.Id.Value = relationshipId;
                        workbookPart.DeletePart(worksheetPart);
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Create Fonts, border, alignment etc...
        /// </summary>
        /// <returns></returns>
        private Stylesheet GenerateXLStyleSheet()
        {
            Stylesheet styleSheet;

            try
            {
                ProcessEngine.DetailLogging("ProcessEngine.cs - GenerateXLStyleSheet.", "");
                // Custom number formats start at id 164, after the range reserved for built-in
                // formats in SpreadsheetML. The positions of the CellFormats entries are the
                // StyleIndex values that WriteOpenXml assigns.
                styleSheet = new Stylesheet(
                                new NumberingFormats(
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(164),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("MM/dd/yyyy")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(165),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("MM/yyyy")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(166),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("MM/dd/yyyy hh:mm:ss AM/PM")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(167),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("$#,##0.00;($#,##0.00)")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(168),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("$#,##0;($#,##0)")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(169),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("$#,##0.0;($#,##0.0)")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(170),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("$#,##0.000;($#,##0.000)")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(171),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("MMMM dd, yyyy")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(172),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("#0.00")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(173),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("#0.000")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(174),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("#0.0000")
                                    },
                                    new NumberingFormat()
                                    {
                                        NumberFormatId = UInt32Value.FromUInt32(175),
                                        FormatCode = DocumentFormat.OpenXml.StringValue.FromString("#0.00000")
                                    }
                                    ) { Count = 16 },
                                new Fonts(
                                    new Font(
                                        new FontSize() { Val = 8.5 },
                                        new Color() { Rgb = "00000000" },
                                        new FontName() { Val = "Segoe UI" }
                                    ),
                                    new Font(
                                        new FontSize() { Val = 8.5 },
                                        new Color() { Rgb = "FF627A98" },
                                        new FontName() { Val = "Segoe UI" }
                                    ),
                                    new Font(
                                        new Italic(),
                                        new FontSize() { Val = 11 },
                                        new Color() { Rgb = "00000000" },
                                        new FontName() { Val = "Calibri" }
                                    ),
                                    new Font(
                                        new FontSize() { Val = 16 },
                                        new Color() { Rgb = "00000000" },
                                        new FontName() { Val = "Times New Roman" }
                                    )
                                ) { Count = 4 },
                                new Fills(
                                    new Fill(
                                        new PatternFill() { PatternType = PatternValues.None }
                                    ) // Index 0 - default
                                   ,
                                    new Fill(
                                        new PatternFill() { PatternType = PatternValues.Gray125 }
                                    ) // Index 1 - default
                                   ,
                                    new Fill(
                                        new PatternFill(
                                            new ForegroundColor { Rgb = new HexBinaryValue() { Value = "FFF6FBFC" } }
                                            ,
                                            new BackgroundColor { Indexed = 64 }

                                        )
                                        { PatternType = PatternValues.Solid })
                                ) { Count = 3 }, // Index 2 - Header fill
                                new Borders(
                                    new Border(
                                        new LeftBorder()
                                        ,
                                        new RightBorder()
                                        ,
                                        new TopBorder()
                                        ,
                                        new BottomBorder()
                                        ,
                                        new DiagonalBorder()
                                    )
                                    ,
                                    new Border(
                                        new LeftBorder(
                                            new Color() { Rgb = new HexBinaryValue() { Value = "FFBFC5D2" } }
                                            ) { Style = BorderStyleValues.Thin }
                                        ,
                                        new RightBorder(
                                          new Color() { Rgb = new HexBinaryValue() { Value = "FFBFC5D2" } }
                                        ) { Style = BorderStyleValues.Thin }
                                        ,
                                        new TopBorder(
                                            new Color() { Rgb = new HexBinaryValue() { Value = "FFBFC5D2" } }
                                        ) { Style = BorderStyleValues.Thin }
                                        ,
                                        new BottomBorder(
                                            new Color() { Rgb = new HexBinaryValue() { Value = "FFBFC5D2" } }
                                        ) { Style = BorderStyleValues.Thin }
                                        ,
                                        new DiagonalBorder()
                                    )
                                ) { Count = 2 },
                                new CellFormats(
                                    new CellFormat() { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 },
                                    // Index 0 - default
                                    new CellFormat() { NumberFormatId = 0, FontId = 1, FillId = 0, BorderId = 0, ApplyFont = true },
                                    // Index 1 - header font
                                    new CellFormat() { NumberFormatId = 0, FontId = 2, FillId = 0, BorderId = 0, ApplyFont = true },
                                    // Index 2 - italic
                                    new CellFormat() { NumberFormatId = 0, FontId = 3, FillId = 0, BorderId = 0, ApplyFont = true },
                                    // Index 3 - times
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Center }
                                    ) { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, ApplyAlignment = true },
                                    // Index 4 - centered
                                    new CellFormat(new Alignment() { Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 1, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 5 - Data
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 0, FontId = 1, FillId = 2, BorderId = 1, ApplyBorder = true, ApplyFont = true, ApplyFill = true, ApplyAlignment = true },
                                    // Index 6 - Data Header
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 164, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 7 - Date only
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 165, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 8 - Month and Year
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 166, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 9 - Date and Time
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Right, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 167, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 10 - Currency with 2 decimals
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Right, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 168, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 11 - Currency with no decimal
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Right, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 169, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 12 - Currency with one decimal
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Right, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 170, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 13 - Currency with 3 decimal
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Center, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 171, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 14 - Long Date
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Right, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 172, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 15 - Number with 2 decimals
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Right, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 173, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 16 - Number with 3 decimals
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Right, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 174, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true },
                                    // Index 17 - Number with 4 decimals
                                    new CellFormat(new Alignment() { Horizontal = HorizontalAlignmentValues.Right, Vertical = VerticalAlignmentValues.Top }) { NumberFormatId = 175, FontId = 0, FillId = 0, BorderId = 1, ApplyNumberFormat = true, ApplyBorder = true, ApplyAlignment = true } // Index 18 - Number with 5 decimals

                                ) { Count = 19 }
                                );
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return styleSheet;
        }

        /// <summary>
        /// Given an integer, will convert the it to base26 
        /// </summary>
        /// <param name="columnIndex"></param>
        /// <returns></returns>
        private static string GetExcelColumnName(int columnIndex)
        {
            try
            {
                ProcessEngine.DetailLogging("ProcessEngine.cs - GetExcelColumnName. Input Data - columnIndex:" + columnIndex + "",
                        "");
                // Converts a 0-based index to letters: 0 to 25 give "A" to "Z". From 26 on, two
                // letters are built from index / 26 and index % 26. For example, 26 gives "AA" and
                // 27 gives "AB". Only indexes up to 701 ("ZZ") give letters. Above that, the first
                // character moves past "Z".
                if (columnIndex < 26)
                {
                    return ((char)('A' + columnIndex)).ToString();
                }
                // The first letter is one less than the quotient, because "A" as the first letter
                // stands for quotient 1.
                char firstChar = (char)('A' + (columnIndex / 26) - 1);
                char secondChar = (char)('A' + (columnIndex % 26));

                return string.Format("{0}{1}", firstChar, secondChar);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// ExportToFTP matches AvailableAt, lower-cased, against these member names. It has
        /// branches for FTP and SecureFTP only, so Server and any other value return success
        /// without uploading.
        /// </summary>
        private enum enumAvailableAt
        {
            FTP = 1,
            Server = 2,
            SecureFTP = 3,
        }

        /// <summary>
        /// The StringValue text is the delimiter that WriteExportDataToFile takes through
        /// StringEnum.GetStringValue once a configured label matches.
        /// </summary>
        private enum enumRowDelimeter
        {
            [StringValue("\t")]
            Tab = 1,
            [StringValue(",")]
            Comma = 2,
            [StringValue(";")]
            Semicolon = 3,
            [StringValue("\r\n")]
            CRLF = 4,
            [StringValue("\r")]
            CR = 5,
            [StringValue("\n")]
            LF = 6,
            [StringValue("other")]
            Other = 7,
        }

        /// <summary>
        /// Column delimiter settings match these member names in lower case. The StringValue text
        /// is the character the Exporter receives.
        /// </summary>
        private enum enumfieldDelimeter
        {
            [StringValue("\t")]
            Tab = 1,
            [StringValue(",")]
            Comma = 2,
            [StringValue(" ")]
            Space = 3,
            [StringValue(":")]
            Colon = 4,
            [StringValue(";")]
            Semicolon = 5,
            [StringValue("other")]
            Other = 6,
        }
    }
}
