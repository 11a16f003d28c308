// STAND-IN: plays the Integration Manager web service and the VUE database for ProcessEngine,
// which in production are an IIS-hosted WCF service and a SQL Server database. Both work over one
// in-memory DataSet loaded from a data file (see data.xml) and print a line for each call and each
// status change.
using System;
using System.Data;
using System.IO;
using System.ServiceModel;

namespace IntegrationManagerStub
{
    /// <summary>
    /// The data (tables Integration, Export, Procedure, ProcedureRun, Setting and the export data
    /// tables that Export rows name), the WCF host and the database listener.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly TextWriter output;
        private readonly ServiceHost host;
        private readonly VueDatabase database;

        /// <param name="databasePort">0 for no database listener.</param>
        public StandIn(DataSet data, int httpPort, int databasePort, TextWriter output)
        {
            Data = data;
            HttpPort = httpPort;
            this.output = output;
            string address = "http://127.0.0.1:" + httpPort + "/IntegrationManagerService.svc";
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            host = new ServiceHost(new IntegrationManagerService(this));
            // Mono sends a FaultException's own message only with exception details turned on.
            host.Description.Behaviors.Find<System.ServiceModel.Description.ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.AddServiceEndpoint(typeof(PELTANIX.VUE.IntegrationManager.Service.Contracts.IIntegrationManagerService), binding, address);
            host.Open();
            Log("Integration Manager stand-in listening at " + address);
            if (databasePort > 0)
            {
                database = new VueDatabase(this, databasePort);
                Log("VUE database stand-in listening at 127.0.0.1," + databasePort);
            }
        }

        public DataSet Data { get; private set; }

        public int HttpPort { get; private set; }

        /// <summary>
        /// The Integration row of a job; throws when there is none.
        /// </summary>
        internal DataRow Integration(int uploadFileID)
        {
            DataRow[] rows = Data.Tables["Integration"].Select("UploadFileID = " + uploadFileID);
            if (rows.Length == 0)
            {
                throw new FaultException("No integration with UploadFileID " + uploadFileID);
            }
            return rows[0];
        }

        internal void SetStatus(DataRow integration, string status, string message)
        {
            integration["Status"] = status;
            integration["Message"] = message ?? string.Empty;
            Log("STATUS " + integration["UploadFileID"] + " -> " + status + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
        }

        internal void Log(string line)
        {
            lock (output)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        public void Dispose()
        {
            if (database != null)
            {
                database.Stop();
            }
            host.Abort();
        }
    }
}
