/*
 * Declares a WCF service contract. Every operation is request-reply, the void ones included, so a
 * caller waits for the service to answer and receives any fault it throws as a FaultException.
 */
using System.Data;
using System.ServiceModel;
using PELTANIX.VUE.IntegrationManager.Entities;

namespace PELTANIX.VUE.IntegrationManager.Service.Contracts
{
    /// <summary>
    /// The Integration Manager web service that the engine polls and reports to.
    /// </summary>
    [ServiceContract]
    public interface IIntegrationManagerService
    {
        /// <summary>
        /// "" gives the import jobs, "E" the export jobs.
        /// </summary>
        [OperationContract]
        ProcessIntegrations GetNotProcessedIntegrations(string integrationType);

        [OperationContract]
        void SaveIntegrationStatus(ProcessIntegration integration, string exceptionMessage);

        [OperationContract]
        void ImportFile(int uploadFileID, string processMode, string oldStatus);

        [OperationContract]
        void ExportPrePostProc(int uploadFileID, string procedureName);

        [OperationContract]
        ExportFileInformation ExportFileDetails(string requestXml);

        [OperationContract]
        DataSet GetInProcessJobDetails();

        /// <summary>
        /// A DataSet crosses the wire as XML together with its schema, so table names such as
        /// INTEGRATIONDETAIL and column names reach the receiver intact.
        /// </summary>
        [OperationContract]
        void SendFileStatusMail(DataSet integrationDetails);

        [OperationContract]
        string GetFiteredSystemData(string name);

        [OperationContract]
        string GetVUESystemProperty(string name);

        [OperationContract]
        bool ExportToFTPS(ExportFileInformation exportFileInformation, string fileName);
    }
}
