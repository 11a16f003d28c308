// STAND-IN: starts the Integration Manager service and VUE database stand-in (see StandIn.cs).
using System;
using System.Data;
using System.IO;
using System.Threading;

namespace IntegrationManagerStub
{
    static class Program
    {
        /// <summary>
        /// Arguments: [data file] [http port] [database port]; by default data.xml beside the
        /// program, 8731 and 14330.
        /// </summary>
        static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.xml");
            int httpPort = args.Length > 1 ? int.Parse(args[1]) : 8731;
            int databasePort = args.Length > 2 ? int.Parse(args[2]) : 14330;
            DataSet data = new DataSet();
            data.ReadXml(dataFile, XmlReadMode.ReadSchema);
            using (new StandIn(data, httpPort, databasePort, Console.Out))
            {
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
