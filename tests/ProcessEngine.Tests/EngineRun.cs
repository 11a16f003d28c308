/*
 * Prepares and drives one isolated run of ProcessEngine.exe for tests. The constructor copies the
 * built assemblies into a fresh temp folder and seeds default app settings. The static helpers
 * build the DataSet a StandIn serves and add jobs to it, and AddStandIn starts StandIn servers and
 * records their URLs in Settings. Start writes the config and launches mono-service, after which
 * tests poll through WaitFor and WaitForJobs, reading job rows from the first StandIn's DataSet,
 * its printed output and the engine's log files. Settings must be final before Start, because
 * WriteConfig reads them only there. Dispose stops the engine before it disposes the StandIns and
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using IntegrationManagerStub;

namespace ProcessEngine.Tests
{
    /// <summary>
    /// One start of the built ProcessEngine.exe under mono-service, from a folder of its own with
    /// its own configuration, against stand-ins started here.
    /// </summary>
    public class EngineRun : IDisposable
    {
        private static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Index i in standIns matches index i in outputs, which Output(i) relies on.
        /// </summary>
        private readonly List<StandIn> standIns = new List<StandIn>();
        private readonly List<StringWriter> outputs = new List<StringWriter>();
        /// <summary>
        /// Collects the engine's stdout and stderr lines, which are appended from event threads
        /// under a lock on this builder; they appear only in WaitFor's timeout message.
        /// </summary>
        private readonly StringBuilder engineOutput = new StringBuilder();
        /// <summary>
        /// Picked once per run so the first StandIn and the VUE connection string written by
        /// WriteConfig agree on the same port.
        /// </summary>
        private readonly int databasePort = FreePort();
        private Process engine;

        public EngineRun()
        {
            // A new GUID per run keeps runs from sharing a folder. The logs folder is created up
            // front so Log can list it before the engine writes anything.
            Dir = Path.Combine(Path.GetTempPath(), "pe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "logs"));
            // Every DLL beside the test assembly, plus the exe, is copied so the engine loads its
            // dependencies from Dir; File.Copy would throw on an existing name, which a fresh
            // folder rules out.
            foreach (string file in Directory.GetFiles(BuildDir, "*.dll").Concat(new[] { Path.Combine(BuildDir, "ProcessEngine.exe") }))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }
            // Defaults that WriteConfig writes into the config; a test may change an entry, or set
            // it to null, before Start.
            Settings = new Dictionary<string, string>
            {
                { "TimerInteval", "600000" },
                { "ProcessMode", "Synchronous" },
                { "ExportProcessMode", "Asynchronous" },
                { "ProcessRunTime", "00:00:00-23:59:59" },
                { "CreateRowDelimiter", "NO" },
            };
        }

        public string Dir { get; private set; }

        public Dictionary<string, string> Settings { get; private set; }

        /// <summary>
        /// The stand-in data shipped with the stub: its tables, with no jobs.
        /// </summary>
        public static DataSet NewData()
        {
            DataSet data = new DataSet();
            // ReadSchema takes the column definitions from data.xml, so rows added later by
            // position must follow that column order.
            data.ReadXml(Path.Combine(BuildDir, "data.xml"), XmlReadMode.ReadSchema);
            // Only these four job tables are emptied. Other tables, such as Setting or Orders,
            // keep their rows, and tests read or edit them.
            foreach (string table in new[] { "Integration", "Export", "Procedure", "ProcedureRun" })
            {
                data.Tables[table].Rows.Clear();
            }
            return data;
        }

        public static void AddJob(DataSet data, int id, string type, string status, string targetEntity = "", string uploadFile = "")
        {
            // Values fill columns by their position in the loaded schema. For id 10 the second
            // value is 110, and the two empty strings fill the two columns between targetEntity
            // and uploadFile.
            data.Tables["Integration"].Rows.Add(id, id + 100, type, status, targetEntity, "", "", uploadFile);
        }

        public static void AddExport(DataSet data, int id, string outputDir, string name, string fileType, params string[] settings)
        {
            // Every export also gets an Integration row of type E in status Not Processed, with
            // the same id.
            AddJob(data, id, "E", "Not Processed");
            DataRow export = data.Tables["Export"].NewRow();
            export["UploadFileDetailID"] = id;
            export["FilePath"] = outputDir;
            export["ExpIntegrationName"] = name;
            export["FileType"] = fileType;
            export["AvailableAt"] = "Server";
            export["DataTable"] = "Orders";
            // settings are name/value pairs applied after the defaults, so a pair can override
            // one: ("DataTable", "XmlDoc") replaces "Orders". An odd count throws on the missing
            // value.
            for (int i = 0; i < settings.Length; i += 2)
            {
                export[settings[i]] = settings[i + 1];
            }
            data.Tables["Export"].Rows.Add(export);
        }

        /// <summary>
        /// Starts a stand-in over the data and adds its URL as the next DefaultEndpointURL; the
        /// first also serves as the VUE database.
        /// </summary>
        public StandIn AddStandIn(DataSet data)
        {
            StringWriter output = new StringWriter();
            // Only the first StandIn receives databasePort; later ones get 0 in that place.
            StandIn standIn = new StandIn(data, FreePort(), standIns.Count == 0 ? databasePort : 0, output);
            standIns.Add(standIn);
            outputs.Add(output);
            // Keys are numbered from 1 in the order StandIns are added, so the first StandIn sets
            // DefaultEndpointURL1.
            Settings["DefaultEndpointURL" + standIns.Count] = "http://127.0.0.1:" + standIn.HttpPort + "/";
            return standIn;
        }

        /// <summary>
        /// Runs a bash command line and gives its standard output; throws when it fails.
        /// </summary>
        public static string Shell(string command, string input = "")
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again: echo "a\b" becomes -c "echo \"a\\b\"".
            ProcessStartInfo start = new ProcessStartInfo("bash", "-c \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                // Input is written and stdin is closed first, so a command that reads stdin, such
                // as gpg --gen-key, sees the end of its input.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // stderr is drained asynchronously while stdout is read to the end, so a full
                // stderr pipe cannot stall the child while this thread waits on stdout.
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(command + " failed: " + error.Result);
                }
                return output;
            }
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system choose a free loopback port. The listener is stopped
            // at once so the caller can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// What stand-in i printed so far.
        /// </summary>
        public string Output(int i = 0)
        {
            // Reads under a lock on the writer, which is shared with the StandIn that prints to
            // it.
            lock (outputs[i])
            {
                return outputs[i].ToString();
            }
        }

        public string Status(int id)
        {
            return Field(id, "Status");
        }

        public string Field(int id, string column)
        {
            // Job rows are always read from the first StandIn's DataSet, under a lock on that
            // DataSet; indexing [0] throws when no row has that UploadFileID.
            DataSet data = standIns[0].Data;
            lock (data)
            {
                return data.Tables["Integration"].Select("UploadFileID = " + id)[0][column].ToString();
            }
        }

        /// <summary>
        /// The procedures the stand-in ran for a job.
        /// </summary>
        public string[] Procedures(int id)
        {
            DataSet data = standIns[0].Data;
            lock (data)
            {
                // Gives an empty array when the job ran no procedure; names come in table order.
                return data.Tables["ProcedureRun"].Select("UploadFileID = " + id).Select(row => row["Name"].ToString()).ToArray();
            }
        }

        public string Log(string prefix = "IM_Process_")
        {
            // Joins every log file whose name starts with prefix, in the order GetFiles returns
            // them; the result is an empty string when there are none.
            string[] files = Directory.GetFiles(Path.Combine(Dir, "logs"), prefix + "*");
            return string.Join("", files.Select(File.ReadAllText));
        }

        public void Start()
        {
            // The config must be in Dir before mono-service loads the exe from there.
            WriteConfig();
            // -l names the lock file that Stop reads the pid from, and -d makes Dir the service's
            // directory.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:engine.lock -d:" + Dir + " ProcessEngine.exe")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Mono's IOMAP setting makes path lookups ignore case and accept backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            engine = Process.Start(start);
            // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine so that
            // no line is lost; they run on other threads, hence the lock.
            engine.OutputDataReceived += (sender, e) => { lock (engineOutput) engineOutput.AppendLine(e.Data); };
            engine.ErrorDataReceived += (sender, e) => { lock (engineOutput) engineOutput.AppendLine(e.Data); };
            engine.BeginOutputReadLine();
            engine.BeginErrorReadLine();
        }

        /// <summary>
        /// Waits up to 60 seconds for the condition; fails with what the run printed.
        /// </summary>
        public void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before the clock, so a condition that is already true
            // returns at once; otherwise it is polled every 200 ms.
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(60))
                {
                    throw new TimeoutException("Timed out waiting for " + what + "\nStand-in:\n" + Output() + "\nLog:\n" + Log() + "\nEngine:\n" + engineOutput);
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Waits for the end of the first pass, which asks for the In Process jobs last, then for
        /// the workers to take the jobs out of In Process.
        /// </summary>
        public void WaitForJobs(params int[] ids)
        {
            // A job can still be Not Processed before the pass ends, and that also differs from In
            // Process, so checking the status alone could pass too early.
            WaitFor(() => Output().Contains("CALL GetInProcessJobDetails()"), "the end of the pass");
            WaitFor(() => ids.All(id => Status(id) != "In Process"), "jobs " + string.Join(",", ids));
        }

        /// <summary>
        /// Stops the service as the host does: TERM to the pid in the lock file runs OnStop.
        /// </summary>
        public void Stop()
        {
            // Nothing to do when Start was never called or the engine has already ended.
            if (engine == null || engine.HasExited)
            {
                return;
            }
            string lockFile = Path.Combine(Dir, "engine.lock");
            // The lock file can exist while still empty, before the pid is written, so both
            // conditions are required.
            WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim().Length > 0, "the lock file");
            string pid = File.ReadAllText(lockFile).Trim();
            // mono-service catches TERM (bit 14 of SigCgt) only once OnStart has returned; a TERM
            // before that ends the process without OnStop.
            WaitFor(() => engine.HasExited || (Convert.ToUInt64(File.ReadAllLines("/proc/" + pid + "/status")
                .First(line => line.StartsWith("SigCgt:")).Substring(7).Trim(), 16) & (1UL << 14)) != 0, "the end of OnStart");
            // kill with no signal option sends TERM.
            Process.Start("kill", pid).WaitForExit();
            // If OnStop has not ended the process within 20 seconds, the process is killed
            // outright.
            if (!engine.WaitForExit(20000))
            {
                engine.Kill();
            }
        }

        private void WriteConfig()
        {
            // Starts from the built config, so every setting not in Settings keeps its shipped
            // value.
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(BuildDir, "ProcessEngine.exe.config"));
            XmlNode appSettings = config.SelectSingleNode("configuration/appSettings");
            foreach (KeyValuePair<string, string> setting in Settings)
            {
                // A key that matches an existing add element is updated in place; any other key is
                // appended as a new element.
                XmlElement add = (XmlElement)appSettings.SelectSingleNode("add[@key='" + setting.Key + "']");
                if (setting.Value == null)
                {
                    // A null value leaves the setting out.
                    if (add != null) appSettings.RemoveChild(add);
                    continue;
                }
                if (add == null)
                {
                    add = config.CreateElement("add");
                    add.SetAttribute("key", setting.Key);
                    appSettings.AppendChild(add);
                }
                add.SetAttribute("value", setting.Value);
            }
            ((XmlElement)config.SelectSingleNode("configuration/connectionStrings/add[@name='VUE']"))
                .SetAttribute("connectionString", "Data Source=127.0.0.1," + databasePort + ";Initial Catalog=VUE;User ID=vue;Password=vue");
            // The VUE connection string points at databasePort, the port given to the first
            // StandIn, and the result is saved into Dir, where Start runs the exe.
            config.Save(Path.Combine(Dir, "ProcessEngine.exe.config"));
        }

        public void Dispose()
        {
            // The engine is stopped first so that it no longer calls the StandIns or holds files
            // in Dir when they are removed.
            Stop();
            foreach (StandIn standIn in standIns)
            {
                standIn.Dispose();
            }
            Directory.Delete(Dir, true);
        }
    }
}
