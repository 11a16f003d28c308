/*
 * Tests the engine's export paths end to end. ExportRun is shared by xUnit across all ExportTests
 * through IClassFixture. It builds one DataSet with export jobs of many kinds: delimited and
 * fixed-width text (10–17), xlsx with and without splits (20–23), xml (30), a database table (40),
 * a summary control file (50), PGP encryption (60) and a post procedure (70). It then starts one
 * engine and waits for every job to leave In Process, after which most tests only read the
 * statuses, FileName fields, StandIn output and files under Out. The xls and CreateRowDelimiter
 * theories each start their own EngineRun because they need different data or settings.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace ProcessEngine.Tests
{
    /// <summary>
    /// One pass of the service with an export job of every kind; the tests read what it wrote.
    /// </summary>
    public class ExportRun : IDisposable
    {
        public ExportRun()
        {
            Run = new EngineRun();
            // Out lies inside Run.Dir, so disposing the run deletes every written file.
            Out = Path.Combine(Run.Dir, "out");
            Directory.CreateDirectory(Out);
            DataSet data = EngineRun.NewData();
            // Extra tables that the exports name through their DataTable setting; the embedded
            // quotes in Name exercise qualifier escaping.
            DataTable text = data.Tables.Add("Text");
            text.Columns.Add("Code");
            text.Columns.Add("Name");
            text.Rows.Add("1", "Contoso \"East\"");
            text.Rows.Add("2", "Fabrikam");
            data.Tables.Add("XmlDoc").Columns.Add("Document");
            data.Tables["XmlDoc"].Rows.Add("<Orders><Order id=\"1\">Contoso</Order></Orders>");
            // NewData emptied Procedure, so this row is the only procedure listed, the one job 70
            // posts with.
            data.Tables["Procedure"].Rows.Add("USP_Post");

            // The arguments are the format, column delimiter, row delimiter, header flag and
            // qualifier. Id 17 passes CSV as FileFormat, and
            // AnUnknownFileFormatEndsInFailureWithoutAFile expects that job to fail.
            AddText(data, 10, "Delimited", "Comma", "{CR}{LF}", "True", "Double Quote");
            AddText(data, 11, "Delimited", "Tab", "{LF}", "False", "");
            AddText(data, 12, "Delimited", "Space", "{CR}", "True", "");
            AddText(data, 13, "Delimited", "Colon", "Comma {,}", "False", "");
            AddText(data, 14, "Delimited", "Semicolon", "SemiColon {;}", "False", "");
            AddText(data, 15, "Delimited", "Comma", "Tab {t}", "False", "");
            AddText(data, 16, "Fixed Width", "Comma", "{CR}{LF}", "True", "");
            AddText(data, 17, "CSV", "Comma", "{CR}{LF}", "True", "");
            // The test expects Region with DataSplitOrder 1 to give sheets West then East; jobs 22
            // and 23 use order 0.
            EngineRun.AddExport(data, 20, Out, "Split.xlsx", "xlsx", "HeaderInFirstRow", "True", "IsDataSplitEnabled", "True", "DataSplitColumn", "Region", "DataSplitOrder", "1");
            EngineRun.AddExport(data, 21, Out, "Plain.xlsx", "xlsx", "HeaderInFirstRow", "True", "IsDataSplitEnabled", "False");
            EngineRun.AddExport(data, 22, Out, "DateSplit.xlsx", "xlsx", "HeaderInFirstRow", "True", "IsDataSplitEnabled", "True", "DataSplitColumn", "OrderDate", "DataSplitOrder", "0");
            EngineRun.AddExport(data, 23, Out, "SplitSummary.xlsx", "xlsx", "HeaderInFirstRow", "True", "IsDataSplitEnabled", "True", "DataSplitColumn", "Region", "DataSplitOrder", "0",
                "IncludeSummaryInformation", "True", "SummaryTable", "OrdersSummary");
            // The DataTable pair overrides AddExport's default of Orders, so the XmlDoc row is
            // exported.
            EngineRun.AddExport(data, 30, Out, "Orders.xml", "xml", "DataTable", "XmlDoc");
            // A Database Table export is given the Out path too, though the test expects no file
            // there.
            EngineRun.AddExport(data, 40, Out, "OrdersTable", "Database Table");
            EngineRun.AddExport(data, 50, Out, "Summary.csv", "csv", "FileFormat", "Delimited", "ColumnDelimiter", "Comma", "RowDelimiter", "{LF}",
                "HeaderInFirstRow", "True", "TextQualifier", "Double Quote", "DataTable", "Text", "IncludeSummaryInformation", "True", "SummaryTable", "OrdersSummary");

            string gnupg = Path.Combine(Run.Dir, "gnupg");
            Directory.CreateDirectory(gnupg);
            // A private GNUPGHOME under Run.Dir keeps the generated key separate from any other
            // keyring. The trailing space lets arguments be appended directly.
            Gpg = "GNUPGHOME=" + gnupg + " gpg --batch --yes ";
            // %no-protection creates the key without a passphrase, so --batch decryption in the
            // tests needs no prompt; Expire-Date 0 keeps the key from expiring.
            EngineRun.Shell(Gpg + "--gen-key", "%no-protection\nKey-Type: RSA\nKey-Length: 2048\nSubkey-Type: RSA\nSubkey-Length: 2048\nName-Real: ProcessEngine Test\nExpire-Date: 0\n%commit\n");
            string publicKey = Path.Combine(Run.Dir, "public.asc");
            // Only the armored public key is written out for the engine; the secret key stays in
            // gnupg for decryption.
            EngineRun.Shell(Gpg + "--armor --output " + publicKey + " --export 'ProcessEngine Test'");
            EngineRun.AddExport(data, 60, Out, "Secret.csv", "csv", "FileFormat", "Delimited", "ColumnDelimiter", "Comma", "RowDelimiter", "{LF}",
                "HeaderInFirstRow", "True", "DataTable", "Text", "IncludeSummaryInformation", "True", "SummaryTable", "OrdersSummary",
                "IsPGPEnable", "1", "PGPPublicKeyFile", publicKey);

            EngineRun.AddExport(data, 70, Out, "Posted.csv", "csv", "FileFormat", "Delimited", "ColumnDelimiter", "Comma", "RowDelimiter", "{LF}", "DataTable", "Text");
            // PostProcName is set on the Integration row that AddExport created, before the data
            // reaches the StandIn.
            data.Tables["Integration"].Select("UploadFileID = 70")[0]["PostProcName"] = "USP_Post";

            Run.AddStandIn(data);
            Run.Start();
            // Every job id is listed here; a job left out could still be running when a test reads
            // its status.
            Run.WaitForJobs(10, 11, 12, 13, 14, 15, 16, 17, 20, 21, 22, 23, 30, 40, 50, 60, 70);
        }

        public EngineRun Run { get; private set; }

        public string Out { get; private set; }

        public string Gpg { get; private set; }

        private void AddText(DataSet data, int id, string format, string column, string row, string header, string qualifier)
        {
            // File names are Text plus the id, such as Text13.txt, which the theory reads back.
            EngineRun.AddExport(data, id, Out, "Text" + id + ".txt", "txt", "FileFormat", format, "ColumnDelimiter", column, "RowDelimiter", row,
                "HeaderInFirstRow", header, "TextQualifier", qualifier, "DataTable", "Text");
        }

        public void Dispose()
        {
            // Disposing Run stops the engine and deletes Dir, including Out and gnupg.
            Run.Dispose();
        }
    }

    public class ExportTests : IClassFixture<ExportRun>
    {
        private readonly ExportRun export;

        public ExportTests(ExportRun export)
        {
            this.export = export;
        }

        private string Read(string name)
        {
            return File.ReadAllText(Path.Combine(export.Out, name));
        }

        /// <summary>
        /// Each case is one setting combination. Case 10 quotes every field and doubles the inner
        /// quote, cases 11–16 leave fields unquoted, and cases 13 and 14 use the named character as
        /// the row delimiter. In every case the last row has no trailing delimiter, because the
        /// default CreateRowDelimiter is NO.
        /// </summary>
        [Theory]
        [InlineData(10, "\"Code\",\"Name\"\r\n\"1\",\"Contoso \"\"East\"\"\"\r\n\"2\",\"Fabrikam\"")]
        [InlineData(11, "1\tContoso \"East\"\n2\tFabrikam")]
        [InlineData(12, "Code Name\r1 Contoso \"East\"\r2 Fabrikam")]
        [InlineData(13, "1:Contoso \"East\",2:Fabrikam")]
        [InlineData(14, "1;Contoso \"East\";2;Fabrikam")]
        [InlineData(15, "1,Contoso \"East\"\t2,Fabrikam")]
        [InlineData(16, "CodeName\r\n1Contoso \"East\"\r\n2Fabrikam")]
        public void TextFilesUseTheirDelimitersQualifierAndHeader(int id, string expected)
        {
            Assert.Equal("COMPLETED", export.Run.Status(id));
            Assert.Equal(expected, Read("Text" + id + ".txt"));
            // FileName on the job row holds the full output path.
            Assert.Equal(Path.Combine(export.Out, "Text" + id + ".txt"), export.Run.Field(id, "FileName"));
        }

        [Fact]
        public void AnUnknownFileFormatEndsInFailureWithoutAFile()
        {
            Assert.Equal("FAILURE", export.Run.Status(17));
            // Besides the failed status, no partial file may be left behind.
            Assert.False(File.Exists(Path.Combine(export.Out, "Text17.txt")));
        }

        [Fact]
        public void XlsxSplitsIntoOneStyledSheetPerValueInTheChosenOrder()
        {
            Assert.Equal("COMPLETED", export.Run.Status(20));
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(Path.Combine(export.Out, "Split.xlsx"), false))
            {
                WorkbookPart workbook = document.WorkbookPart;
                Sheet[] sheets = workbook.Workbook.Sheets.Elements<Sheet>().ToArray();
                // DataSplitOrder 1 is expected to put West before East.
                Assert.Equal(new[] { "West", "East" }, sheets.Select(s => s.Name.Value));
                Worksheet east = ((WorksheetPart)workbook.GetPartById(sheets[1].Id)).Worksheet;
                Row[] rows = east.Descendants<Row>().ToArray();
                // A header row plus the two East orders, 1001 and 1003.
                Assert.Equal(3, rows.Length);
                Cell[] header = rows[0].Elements<Cell>().ToArray();
                Assert.Equal(new[] { "OrderID", "Customer", "Region", "OrderDate", "Amount" }, header.Select(c => c.InlineString.Text.Text));
                // Header cells use style index 6 and date cells style index 7; both are indexes
                // into the workbook's stylesheet.
                Assert.All(header, c => Assert.Equal(6U, c.StyleIndex.Value));
                Cell[] first = rows[1].Elements<Cell>().ToArray();
                Assert.Equal(CellValues.Number, first[0].DataType.Value);
                Assert.Equal("1001", first[0].CellValue.Text);
                Assert.Equal("Contoso \"East\"", first[1].InlineString.Text.Text);
                Assert.Equal(7U, first[3].StyleIndex.Value);
                // Dates are stored as OLE Automation serial numbers, so the cell is compared with
                // the value from ToOADate.
                Assert.Equal(new DateTime(2026, 1, 5).ToOADate().ToString(), first[3].CellValue.Text);
                Assert.Equal("1003", rows[2].Elements<Cell>().First().CellValue.Text);
                Column[] columns = east.Descendants<Column>().ToArray();
                Assert.Equal(5, columns.Length);
                // Column widths follow their content, so Customer is expected to be wider than
                // Region.
                Assert.True(columns[1].Width.Value > columns[2].Width.Value);
            }
        }

        [Fact]
        public void XlsxWithoutSplitHasOneSheetOfAllRows()
        {
            Assert.Equal("COMPLETED", export.Run.Status(21));
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(Path.Combine(export.Out, "Plain.xlsx"), false))
            {
                Sheet sheet = document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Single();
                Assert.Equal("DataSheet1", sheet.Name.Value);
                // Four rows: the header plus all three orders.
                Assert.Equal(4, ((WorksheetPart)document.WorkbookPart.GetPartById(sheet.Id)).Worksheet.Descendants<Row>().Count());
            }
        }

        [Fact]
        public void XlsxSplitsOnADateColumnIntoOneSheetPerDate()
        {
            Assert.Equal("COMPLETED", export.Run.Status(22));
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(Path.Combine(export.Out, "DateSplit.xlsx"), false))
            {
                // One sheet per distinct OrderDate, of which the data has three.
                Assert.Equal(3, document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Count());
            }
        }

        [Fact]
        public void XlsxSummaryWithoutTheSplitColumnIsWrittenUnsplit()
        {
            Assert.Equal("COMPLETED", export.Run.Status(23));
            // The control file name is the export name plus _CTL_ and a suffix, keeping the xlsx
            // extension; Single fails if no file or several files match.
            string control = Directory.GetFiles(export.Out, "SplitSummary.xlsx_CTL_*.xlsx").Single();
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(control, false))
            {
                Assert.Equal("DataSheet1", document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Single().Name.Value);
            }
        }

        [Theory]
        [InlineData("NO")]
        [InlineData("YES")]
        public void XlsThatCannotBeWrittenEndsInFailure(string excelInstalled)
        {
            // Under Mono neither the OLE DB provider nor Excel automation can write the file.
            using (EngineRun run = new EngineRun())
            {
                DataSet data = EngineRun.NewData();
                // Each case changes the IsMSExcelInstalled row of the Setting table, which NewData
                // leaves in place.
                data.Tables["Setting"].Select("Name = 'IsMSExcelInstalled'")[0]["Value"] = excelInstalled;
                EngineRun.AddExport(data, 1, run.Dir, "Orders.xls", "xls", "HeaderInFirstRow", "True");
                run.AddStandIn(data);
                run.Start();
                run.WaitForJobs(1);
                Assert.Equal("FAILURE", run.Status(1));
                // The pattern allows an optional space before GenerateExcel.
                Assert.Matches("ERROR : ?GenerateExcel", run.Log());
            }
        }

        [Fact]
        public void XmlSavesTheDocumentFromTheFirstCell()
        {
            Assert.Equal("COMPLETED", export.Run.Status(30));
            XmlDocument document = new XmlDocument();
            document.Load(Path.Combine(export.Out, "Orders.xml"));
            // Only the first cell of the XmlDoc table becomes the saved document.
            Assert.Equal("<Orders><Order id=\"1\">Contoso</Order></Orders>", document.DocumentElement.OuterXml);
        }

        [Fact]
        public void DatabaseTableCompletesWithoutAFile()
        {
            Assert.Equal("COMPLETED", export.Run.Status(40));
            // FileName keeps the bare export name when no file is written.
            Assert.Equal("OrdersTable", export.Run.Field(40, "FileName"));
            Assert.False(File.Exists(Path.Combine(export.Out, "OrdersTable")));
        }

        [Fact]
        public void SummaryTableBecomesTheControlFile()
        {
            Assert.Equal("COMPLETED", export.Run.Status(50));
            string control = Directory.GetFiles(export.Out, "Summary.csv_CTL_*.csv").Single();
            // The suffix is exactly 18 digits.
            Assert.Matches(@"_CTL_\d{18}\.csv$", control);
            // The content comes from OrdersSummary, not from the job's Text table: one header and
            // one row, quoted and LF-separated like the export itself.
            Assert.Equal("\"Orders\",\"Total\"\n\"3\",\"505.75\"", File.ReadAllText(control));
        }

        [Fact]
        public void PgpEncryptsTheFileAndTheControlFileForThePublicKey()
        {
            Assert.Equal("COMPLETED", export.Run.Status(60));
            // The .csv extension is replaced by .pgp, and FileName points at the encrypted file.
            string encrypted = Path.Combine(export.Out, "Secret.pgp");
            Assert.Equal(encrypted, export.Run.Field(60, "FileName"));
            // Decryption uses the same GNUPGHOME, which holds the secret key; because no qualifier
            // is set, the fields are unquoted.
            Assert.Equal("Code,Name\n1,Contoso \"East\"\n2,Fabrikam", EngineRun.Shell(export.Gpg + "--decrypt " + encrypted));
            // The control file keeps the export name with _CTL_ but ends in .pgp.
            string control = Directory.GetFiles(export.Out, "Secret.csv_CTL_*.pgp").Single();
            Assert.Equal("Orders,Total\n3,505.75", EngineRun.Shell(export.Gpg + "--decrypt " + control));
        }

        [Fact]
        public void PostProcedureRunsAfterTheFileIsWrittenAndTheStatusIsSaved()
        {
            Assert.Equal("COMPLETED", export.Run.Status(70));
            Assert.Equal(Path.Combine(export.Out, "Posted.csv"), export.Run.Field(70, "FileName"));
            // Assert.Single with a value checks that the job ran exactly one procedure and that it
            // was USP_Post.
            Assert.Single(export.Run.Procedures(70), "USP_Post");
            string output = export.Run.Output();
            int details = output.IndexOf("<UploadFileDetailID>70</UploadFileDetailID>");
            int post = output.IndexOf("CALL ExportPrePostProc(70, \"USP_Post\")");
            int saved = output.IndexOf("CALL SaveIntegrationStatus(70, \"COMPLETED\")");
            // IndexOf gives -1 for missing text, so requiring details >= 0 and a strict order
            // means all three lines appear, in sequence; the output is shown on failure.
            Assert.True(details >= 0 && details < post && post < saved, output);
        }

        [Theory]
        [InlineData("YES", "3,505.75\n")]
        [InlineData(null, "3,505.75")]
        public void CreateRowDelimiterYesEndsTheLastRowAndAMissingSettingDoesNot(string createRowDelimiter, string expected)
        {
            using (EngineRun run = new EngineRun())
            {
                DataSet data = EngineRun.NewData();
                EngineRun.AddExport(data, 1, run.Dir, "Rows.csv", "csv", "FileFormat", "Delimited", "ColumnDelimiter", "Comma", "RowDelimiter", "{LF}",
                    "DataTable", "OrdersSummary");
                run.AddStandIn(data);
                // Set after AddStandIn but before Start, because the config is written only in
                // Start.
                run.Settings["CreateRowDelimiter"] = createRowDelimiter;
                run.Start();
                run.WaitForJobs(1);
                Assert.Equal("COMPLETED", run.Status(1));
                Assert.Equal(expected, File.ReadAllText(Path.Combine(run.Dir, "Rows.csv")));
            }
        }
    }
}
