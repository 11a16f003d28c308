using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ProcessEngine.Tests
{
    /// <summary>
    /// Start, stop, timer, run windows, import jobs, the status mail, failures recorded in the
    /// database and detail logging.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Counts non-overlapping matches of part in text; Regex.Escape makes the parentheses and
        /// quotes of the CALL lines match literally, so Count("ab ab", "ab") is 2.
        /// </summary>
        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void StartPollsEveryEndpointAndTheTimerRepeatsUntilStop()
        {
            using (EngineRun run = new EngineRun())
            {
                run.AddStandIn(EngineRun.NewData());
                run.AddStandIn(EngineRun.NewData());
                // With a 2000 ms timer, two queries per endpoint take the start pass plus at least
                // one timer pass, which the two Process_OnStart lines asserted below record.
                run.Settings["TimerInteval"] = "2000";
                run.Start();
                // Both endpoints must each have been queried at least twice with an empty
                // argument, so the wait proves every endpoint is polled on each pass and not only
                // the first.
                run.WaitFor(() => Count(run.Output(0), "CALL GetNotProcessedIntegrations(\"\")") >= 2
                    && Count(run.Output(1), "CALL GetNotProcessedIntegrations(\"\")") >= 2, "two passes on each endpoint");
                run.Stop();
                string log = run.Log();
                Assert.Contains("ProcessEngine initiation", log);
                Assert.Contains("Process_OnStart -> Process OnStart calls InitiateEngineProcess.", log);
                Assert.Contains("Process_OnStart -> ProcessTimer Calls InitiateEngineProcess.", log);
                Assert.Contains("[Process Engine Stopped.]", log);
            }
        }

        [Fact]
        public void OutsideTheRunWindowsAPassStartsNothing()
        {
            using (EngineRun run = new EngineRun())
            {
                var data = EngineRun.NewData();
                EngineRun.AddJob(data, 1, "I", "Not Processed", "Orders", "/nonexistent.csv");
                run.AddStandIn(data);
                DateTime now = DateTime.Now;
                // Two windows joined by '#', one to two hours ahead and two to one hour back, so
                // the current time lies in neither; at 10:30 the value is
                // "11:30-12:30#08:30-09:30".
                run.Settings["ProcessRunTime"] = now.AddHours(1).ToString("HH:mm") + "-" + now.AddHours(2).ToString("HH:mm")
                    + "#" + now.AddHours(-2).ToString("HH:mm") + "-" + now.AddHours(-1).ToString("HH:mm");
                run.Start();
                // Two refusals show a timer pass was refused as well as the start pass.
                run.WaitFor(() => Count(run.Log(), "Process Stopped since its not Runnable time.") >= 2, "both passes refused");
                run.Stop();
                Assert.DoesNotContain("CALL", run.Output());
                Assert.Equal("Not Processed", run.Status(1));
            }
        }

        /// <summary>
        /// Two Orders jobs and one Customers job show how each mode gates a pass: Synchronous
        /// starts only the first, Asynchronous all three, and Entity Synchronous one per entity, so
        /// the second Orders job waits while Customers runs.
        /// </summary>
        [Theory]
        [InlineData("Synchronous", "COMPLETED", "Not Processed", "Not Processed")]
        [InlineData("Asynchronous", "COMPLETED", "COMPLETED", "COMPLETED")]
        [InlineData("Entity Synchronous", "COMPLETED", "Not Processed", "COMPLETED")]
        public void ImportJobsStartAsTheProcessModeAllows(string mode, string first, string second, string third)
        {
            using (EngineRun run = new EngineRun())
            {
                string upload = Path.Combine(run.Dir, "upload.csv");
                // Three lines, so job 1's ImportedRows must read 3.
                File.WriteAllLines(upload, new[] { "a", "b", "c" });
                var data = EngineRun.NewData();
                EngineRun.AddJob(data, 1, "I", "Not Processed", "Orders", upload);
                EngineRun.AddJob(data, 2, "I", "Not Processed", "Orders", upload);
                EngineRun.AddJob(data, 3, "I", "Not Processed", "Customers", upload);
                run.AddStandIn(data);
                run.Settings["ProcessMode"] = mode;
                run.Start();
                run.WaitForJobs(1, 2, 3);
                Assert.Equal(new[] { first, second, third }, new[] { run.Status(1), run.Status(2), run.Status(3) });
                Assert.Equal("3", run.Field(1, "ImportedRows"));
                // OldStatus keeps the status the job had when started, and the ImportFile call
                // below carries the job id, the mode and that same status.
                Assert.Equal("Not Processed", run.Field(1, "OldStatus"));
                Assert.Contains("CALL ImportFile(1, \"" + mode + "\", \"Not Processed\")", run.Output());
            }
        }

        [Fact]
        public void AnImportWhoseFileIsMissingEndsInFailureWithTheFaultMessage()
        {
            using (EngineRun run = new EngineRun())
            {
                var data = EngineRun.NewData();
                // The file is never created, so the import must fail on it.
                EngineRun.AddJob(data, 1, "I", "Not Processed", "Orders", Path.Combine(run.Dir, "missing.csv"));
                run.AddStandIn(data);
                run.Start();
                run.WaitForJobs(1);
                Assert.Equal("FAILURE", run.Status(1));
                // The message carries the full path that was looked up.
                Assert.Equal("Upload file not found: " + Path.Combine(run.Dir, "missing.csv"), run.Field(1, "Message"));
            }
        }

        [Fact]
        public void AJobInProcessHoldsBackSynchronousImportsAndIsMailedOncePerPass()
        {
            using (EngineRun run = new EngineRun())
            {
                var data = EngineRun.NewData();
                // Job 1 is already In Process and job 2 waits on the same entity.
                EngineRun.AddJob(data, 1, "I", "In Process", "Orders", "/nonexistent.csv");
                EngineRun.AddJob(data, 2, "I", "Not Processed", "Orders", "/nonexistent.csv");
                run.AddStandIn(data);
                // An empty second endpoint, whose output marks when the first endpoint's pass has
                // finished.
                run.AddStandIn(EngineRun.NewData());
                run.Start();
                // The second endpoint's pass ends by asking for its In Process jobs, after every
                // mail of the first endpoint.
                const string exports = "CALL GetNotProcessedIntegrations(\"E\")";
                // Only the second endpoint's output after its export query is searched, so an
                // earlier GetInProcessJobDetails call there cannot end the wait.
                run.WaitFor(() => run.Output(1).Contains(exports)
                    && run.Output(1).Substring(run.Output(1).IndexOf(exports)).Contains("CALL GetInProcessJobDetails()"), "the second endpoint's pass");
                // One mail across all output, no import started and job 2 unchanged.
                Assert.Equal(1, Count(run.Output(), "MAIL job 1 (I) is In Process"));
                Assert.DoesNotContain("ImportFile", run.Output());
                Assert.Equal("Not Processed", run.Status(2));
            }
        }

        [Fact]
        public void AFaultLaterInThePassLeavesAStartedImportToItsWorker()
        {
            using (EngineRun run = new EngineRun())
            {
                string upload = Path.Combine(run.Dir, "upload.csv");
                File.WriteAllText(upload, "a");
                var data = EngineRun.NewData();
                EngineRun.AddJob(data, 1, "I", "Not Processed", "Orders", upload);
                // An export job without an IntegrationID: the stand-in faults when asked for exports.
                data.Tables["Integration"].Rows.Add(2, null, "E", "Not Processed");
                run.AddStandIn(data);
                run.Start();
                // Job 1 still completes and no fail call goes out, so the fault on the export
                // query does not reach the job already handed to its worker.
                run.WaitForJobs(1);
                Assert.Equal("COMPLETED", run.Status(1));
                Assert.DoesNotContain("USP_IM_FailIntegration", run.Output());
            }
        }

        [Fact]
        public void AFaultingPreProcedureFailsTheJobInTheDatabase()
        {
            using (EngineRun run = new EngineRun())
            {
                var data = EngineRun.NewData();
                // Job 5 is the only Integration row, so Rows[0] below is that export.
                EngineRun.AddExport(data, 5, run.Dir, "Orders.csv", "csv", "FileFormat", "Delimited");
                data.Tables["Integration"].Rows[0]["PreProcName"] = "USP_Missing";
                run.AddStandIn(data);
                run.Start();
                run.WaitForJobs(5);
                Assert.Contains("DATABASE EXEC USP_IM_FailIntegration", run.Output());
                Assert.Equal("FAILURE", run.Status(5));
                Assert.Equal("Could not find stored procedure 'USP_Missing'.", run.Field(5, "Message"));
                Assert.False(File.Exists(Path.Combine(run.Dir, "Orders.csv")));
            }
        }

        [Theory]
        [InlineData("APPLICATION", true)]
        [InlineData("DATABASE", false)]
        public void DetailLinesAreLoggedOnlyForApplicationLevel(string level, bool written)
        {
            using (EngineRun run = new EngineRun())
            {
                string upload = Path.Combine(run.Dir, "upload.csv");
                File.WriteAllText(upload, "a");
                var data = EngineRun.NewData();
                // Edited in the data set before AddStandIn, so this run sees the chosen level.
                data.Tables["Setting"].Select("Name = 'IM DetailLevelLogging'")[0]["Value"] = level;
                EngineRun.AddJob(data, 1, "I", "Not Processed", "Orders", upload);
                run.AddStandIn(data);
                run.Start();
                run.WaitForJobs(1);
                run.Stop();
                // Only at APPLICATION does the IM_Detail_ProcessEngine_ log hold job 1's
                // StartProcess line.
                Assert.Equal(written, run.Log("IM_Detail_ProcessEngine_").Contains("UploadFileDetailID:1- StartProcess"));
            }
        }
    }
}
