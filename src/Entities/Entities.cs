/*
 * Defines the data contracts a job service and its callers exchange: one call's list of jobs, a
 * single import or export job with its identifiers, status and procedure names, and an export
 * job's file, delivery and FTP settings together with the DataSet to write. Every property carries
 * DataMember, so the DataContractSerializer sends each one. Both job classes give workers a
 * shallow Copy to change on their own.
 */
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;

namespace PELTANIX.VUE.IntegrationManager.Entities
{
    /// <summary>
    /// The jobs the Integration Manager service hands out in one call.
    /// </summary>
    [DataContract]
    public class ProcessIntegrations
    {
        /// <summary>
        /// Nothing here initializes the list, so it stays null unless the sender sets it.
        /// </summary>
        [DataMember]
        public List<ProcessIntegration> ProcessFileList { get; set; }
    }

    /// <summary>
    /// One import or export job and its status.
    /// </summary>
    [DataContract]
    public class ProcessIntegration
    {
        [DataMember]
        public int UploadFileID { get; set; }

        [DataMember]
        public int IntegrationID { get; set; }

        [DataMember]
        public string IntegrationType { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string OldStatus { get; set; }

        [DataMember]
        public string TargetEntity { get; set; }

        [DataMember]
        public string PreProcName { get; set; }

        [DataMember]
        public string PostProcName { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string ExceptionMessage { get; set; }

        [DataMember]
        public string EndPointUrl { get; set; }

        [DataMember]
        public string AppKey { get; set; }

        /// <summary>
        /// A copy for a worker, so that the status it sets stays out of the pass's job list.
        /// </summary>
        public ProcessIntegration Copy()
        {
            // MemberwiseClone makes a shallow copy, and every property here is an int or an
            // immutable string, so assigning a property on the copy never changes the original.
            return (ProcessIntegration)MemberwiseClone();
        }
    }

    /// <summary>
    /// The settings of one export job and the data to write. Table 0 holds the rows to export and
    /// table 2 the summary rows.
    /// </summary>
    [DataContract]
    public class ExportFileInformation
    {
        [DataMember]
        public int UploadFileDetailID { get; set; }

        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public string FileType { get; set; }

        [DataMember]
        public string FileFormat { get; set; }

        [DataMember]
        public string ColumnDelimiter { get; set; }

        [DataMember]
        public string RowDelimiter { get; set; }

        [DataMember]
        public string HeaderInFirstRow { get; set; }

        [DataMember]
        public string TextQualifier { get; set; }

        [DataMember]
        public string ExpIntegrationName { get; set; }

        [DataMember]
        public string IncludeSummaryInformation { get; set; }

        [DataMember]
        public bool IsDataSplitEnabled { get; set; }

        [DataMember]
        public string DataSplitColumn { get; set; }

        [DataMember]
        public string DataSplitOrder { get; set; }

        /// <summary>
        /// Unlike IsDataSplitEnabled, this flag is an int rather than a bool, so callers compare it
        /// as a number.
        /// </summary>
        [DataMember]
        public int IsPGPEnable { get; set; }

        [DataMember]
        public string PGPPublicKeyFile { get; set; }

        [DataMember]
        public string AvailableAt { get; set; }

        [DataMember]
        public string FTPEncryptionType { get; set; }

        [DataMember]
        public string FtpServerAddress { get; set; }

        [DataMember]
        public int PortNo { get; set; }

        [DataMember]
        public string FtpUserID { get; set; }

        [DataMember]
        public string FtpPassword { get; set; }

        [DataMember]
        public string FtpRemoteFolder { get; set; }

        /// <summary>
        /// The whole DataSet is serialized inside this contract, so each message carries every
        /// table it holds.
        /// </summary>
        [DataMember]
        public DataSet DsExportData { get; set; }

        [DataMember]
        public string EndPointUrl { get; set; }

        public ExportFileInformation Copy()
        {
            // This copy is shallow, so it shares the same DataSet instance as the original: edits
            // to its tables or rows show in both, while assigning DsExportData on the copy
            // replaces only the copy's reference.
            return (ExportFileInformation)MemberwiseClone();
        }
    }
}
