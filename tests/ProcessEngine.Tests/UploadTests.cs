/*
 * Brings up FTP, FTPS and SSH servers on free local ports and builds nine upload jobs aimed at
 * them, with passwords encrypted in the form the service decrypts. It then runs the service until
 * every job has a final status, so UploadTests only reads results. As an xunit class fixture,
 * UploadRun is built once and shared by every test in UploadTests, then torn down once through
 * Dispose. Jobs 80 to 88 cover good and wrong passwords, a remote folder, explicit TLS, SFTP, a
 * Server target, a host whose known key differs, and a main file blocked by a folder of the same
 * name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace ProcessEngine.Tests
{
    /// <summary>
    /// FTP and FTPS servers (pyftpdlib) and an sshd on 127.0.0.1, and one pass of the service with
    /// an upload job of every kind.
    /// </summary>
    public class UploadRun : IDisposable
    {
        public const string SshUser = "petest";
        private readonly List<Process> servers = new List<Process>();

        public UploadRun()
        {
            Run = new EngineRun();
            string local = Path.Combine(Run.Dir, "out");
            FtpRoot = Path.Combine(Run.Dir, "ftp");
            FtpsRoot = Path.Combine(Run.Dir, "ftps");
            // A fresh folder name in the SSH user's home keeps runs apart; Dispose removes it.
            SftpFolder = "upload-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(local);
            Directory.CreateDirectory(Path.Combine(FtpRoot, "inbox"));
            Directory.CreateDirectory(FtpsRoot);

            // Four free ports; the second SSH port exists only to give job 87 a known_hosts entry
            // that does not match.
            int ftpPort = EngineRun.FreePort(), ftpsPort = EngineRun.FreePort();
            int otherSshPort = EngineRun.FreePort();
            SshPort = EngineRun.FreePort();
            string cert = Path.Combine(Run.Dir, "cert.pem");
            // A one-day self-signed certificate whose key and certificate share one PEM file,
            // passed only to the FTPS server.
            EngineRun.Shell("openssl req -x509 -nodes -newkey rsa:2048 -days 1 -subj /CN=127.0.0.1 -keyout " + cert + " -out " + cert);
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftpserver.py");
            // Both FTP servers run the same script with port, root folder, user and password; the
            // FTPS one also gets the certificate.
            StartServer("/usr/bin/python3", script + " " + ftpPort + " " + FtpRoot + " pe Ftp-Pass1", ftpPort);
            StartServer("/usr/bin/python3", script + " " + ftpsPort + " " + FtpsRoot + " pe Ftp-Pass1 " + cert, ftpsPort);

            string hostKey = Path.Combine(Run.Dir, "ssh_host_key");
            // Creates sshd's runtime folder and a host key, adds the SSH user if absent, sets its
            // password, and makes the upload folder owned by that user.
            EngineRun.Shell("mkdir -p /run/sshd && ssh-keygen -q -t ed25519 -N '' -f " + hostKey
                + " && (id " + SshUser + " >/dev/null 2>&1 || useradd -m " + SshUser + ") && echo '" + SshUser + ":Sftp-Pass1' | chpasswd"
                + " && mkdir -p ~" + SshUser + "/" + SftpFolder + " && chown " + SshUser + " ~" + SshUser + "/" + SftpFolder);
            string sshdConfig = Path.Combine(Run.Dir, "sshd_config");
            // sshd listens on both ports with the same host key, allows password login and serves
            // SFTP in-process.
            File.WriteAllText(sshdConfig, "Port " + SshPort + "\nPort " + otherSshPort + "\nListenAddress 127.0.0.1\nHostKey " + hostKey + "\nPasswordAuthentication yes\nUsePAM no\n"
                + "PidFile " + Path.Combine(Run.Dir, "sshd.pid") + "\nSubsystem sftp internal-sftp\n");
            StartServer("/usr/sbin/sshd", "-D -f " + sshdConfig, SshPort);
            // The known hosts file lists another key for the server's second port.
            HostKey = string.Join(" ", File.ReadAllText(hostKey + ".pub").Split(' ').Take(2));
            EngineRun.Shell("ssh-keygen -q -t ed25519 -N '' -f " + hostKey + ".other");
            // Only otherSshPort has an entry, in [host]:port form with a different key, so job 87
            // is refused while job 84's key for SshPort gets added.
            File.WriteAllText(Path.Combine(Run.Dir, "known_hosts"), "[127.0.0.1]:" + otherSshPort + " "
                + string.Join(" ", File.ReadAllText(hostKey + ".other.pub").Split(' ').Take(2)) + "\n");
            // The main file's name is taken by a folder on the server, so only the control file arrives.
            Directory.CreateDirectory(Path.Combine(FtpRoot, "Up88.csv"));

            DataSet data = EngineRun.NewData();
            // Must equal the key text passed to Encrypt below, or the service cannot recover the
            // passwords.
            data.Tables["Setting"].Select("Name = 'EncryptionKey'")[0]["Value"] = "VUE test key";
            string ftpPassword = Encrypt("Ftp-Pass1", "VUE test key"), sftpPassword = Encrypt("Sftp-Pass1", "VUE test key");
            // Jobs 80 and 88 also ask for summary information from OrdersSummary, which the tests
            // expect as a _CTL_ control file.
            AddUpload(data, 80, local, "FTP", "", ftpPort, "pe", ftpPassword, "", "IncludeSummaryInformation", "True", "SummaryTable", "OrdersSummary");
            AddUpload(data, 81, local, "FTP", "", ftpPort, "pe", ftpPassword, "inbox");
            AddUpload(data, 82, local, "FTP", "", ftpPort, "pe", Encrypt("wrong", "VUE test key"), "");
            AddUpload(data, 83, local, "FTP", "Explicit FTP over TLS", ftpsPort, "pe", ftpPassword, "");
            AddUpload(data, 84, local, "SecureFTP", "", SshPort, SshUser, sftpPassword, SftpFolder);
            AddUpload(data, 85, local, "SecureFTP", "", SshPort, SshUser, Encrypt("wrong", "VUE test key"), SftpFolder);
            AddUpload(data, 86, local, "Server", "", ftpPort, "pe", ftpPassword, "");
            AddUpload(data, 87, local, "SecureFTP", "", otherSshPort, SshUser, sftpPassword, SftpFolder);
            AddUpload(data, 88, local, "FTP", "", ftpPort, "pe", ftpPassword, "", "IncludeSummaryInformation", "True", "SummaryTable", "OrdersSummary");
            Run.AddStandIn(data);
            Run.Start();
            // The constructor returns only after the wait on jobs 80 to 88.
            Run.WaitForJobs(80, 81, 82, 83, 84, 85, 86, 87, 88);
        }

        public EngineRun Run { get; private set; }

        public string FtpRoot { get; private set; }

        public string FtpsRoot { get; private set; }

        public string SftpFolder { get; private set; }

        public int SshPort { get; private set; }

        public string HostKey { get; private set; }

        /// <summary>
        /// The cipher text SecurityHelper.Decrypt takes, made with openssl: the IV, then
        /// AES-256-CBC under the SHA-256 of the key text.
        /// </summary>
        private static string Encrypt(string password, string key)
        {
            // sha256sum prints the hex digest and a file marker; cut keeps the 64 hex digits, the
            // 32-byte AES-256 key openssl takes with -K.
            string keyHex = EngineRun.Shell("printf %s '" + key + "' | sha256sum | cut -c1-64").Trim();
            // A fixed 16-byte IV, bytes 0 to 15, the AES block size, given to openssl as hex.
            byte[] iv = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            // The password goes in on standard input, and -A keeps the base64 output on one line.
            string cipher = EngineRun.Shell("openssl enc -aes-256-cbc -K " + keyHex + " -iv " + BitConverter.ToString(iv).Replace("-", "") + " -base64 -A", password);
            // The IV is put in front of the raw cipher bytes, and the whole is base64 again.
            return Convert.ToBase64String(iv.Concat(Convert.FromBase64String(cipher)).ToArray());
        }

        private static void AddUpload(DataSet data, int id, string local, string availableAt, string encryption, int port, string user, string password, string folder, params string[] more)
        {
            // Each job writes Up{id}.csv into local, comma-delimited with LF rows from
            // OrdersSummary, with the connection settings as name and value pairs and any extra
            // pairs appended.
            EngineRun.AddExport(data, id, local, "Up" + id + ".csv", "csv", new[] { "FileFormat", "Delimited", "ColumnDelimiter", "Comma", "RowDelimiter", "{LF}",
                "DataTable", "OrdersSummary", "AvailableAt", availableAt, "FTPEncryptionType", encryption, "FtpServerAddress", "127.0.0.1",
                "PortNo", port.ToString(), "FtpUserID", user, "FtpPassword", password, "FtpRemoteFolder", folder }.Concat(more).ToArray());
        }

        private void StartServer(string program, string arguments, int port)
        {
            // UseShellExecute false starts the program directly so the Process handle can be
            // killed in Dispose.
            servers.Add(Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }));
            // A server counts as ready once a TCP connect to its port succeeds; a SocketException
            // means it is not listening yet.
            Run.WaitFor(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, program + " on port " + port);
        }

        /// <summary>
        /// Kills every server, removes the SFTP folder and then disposes Run.
        /// </summary>
        public void Dispose()
        {
            foreach (Process server in servers)
            {
                server.Kill();
            }
            EngineRun.Shell("rm -rf ~" + SshUser + "/" + SftpFolder);
            Run.Dispose();
        }
    }

    public class UploadTests : IClassFixture<UploadRun>
    {
        private readonly UploadRun upload;

        public UploadTests(UploadRun upload)
        {
            this.upload = upload;
        }

        [Fact]
        public void FtpUploadsTheFileAndTheControlFileWithTheDecryptedPassword()
        {
            Assert.Equal("COMPLETED", upload.Run.Status(80));
            Assert.Equal("3,505.75", File.ReadAllText(Path.Combine(upload.FtpRoot, "Up80.csv")));
            // Single demands exactly one control file, whatever follows _CTL_, with the same
            // content as the main file.
            Assert.Equal("3,505.75", File.ReadAllText(Directory.GetFiles(upload.FtpRoot, "Up80.csv_CTL_*.csv").Single()));
            Assert.Equal("COMPLETED", upload.Run.Status(81));
            Assert.True(File.Exists(Path.Combine(upload.FtpRoot, "inbox", "Up81.csv")));
        }

        [Fact]
        public void FtpWithAWrongPasswordEndsInFtpFailure()
        {
            Assert.Equal("FTPFAILURE", upload.Run.Status(82));
            Assert.False(File.Exists(Path.Combine(upload.FtpRoot, "Up82.csv")));
        }

        [Fact]
        public void AFailedMainFileUploadEndsInFtpFailureThoughTheControlFileArrived()
        {
            // The job fails although its control file arrived, since the folder blocks the main
            // file.
            Assert.Equal("FTPFAILURE", upload.Run.Status(88));
            Assert.Single(Directory.GetFiles(upload.FtpRoot, "Up88.csv_CTL_*.csv"));
        }

        [Fact]
        public void FtpsGoesThroughTheServiceOverExplicitTls()
        {
            Assert.Equal("COMPLETED", upload.Run.Status(83));
            // The FTPS upload is recorded as an ExportToFTPS call for job 83, and the file still
            // lands in the FTPS root.
            Assert.Contains("CALL ExportToFTPS(83,", upload.Run.Output());
            Assert.Equal("3,505.75", File.ReadAllText(Path.Combine(upload.FtpsRoot, "Up83.csv")));
        }

        [Fact]
        public void SftpUploadsIntoTheRemoteFolderAndAWrongPasswordFails()
        {
            Assert.Equal("COMPLETED", upload.Run.Status(84));
            // Read through the shell because the file lies in the SSH user's home.
            Assert.Equal("3,505.75", EngineRun.Shell("cat ~" + UploadRun.SshUser + "/" + upload.SftpFolder + "/Up84.csv"));
            Assert.Equal("FTPFAILURE", upload.Run.Status(85));
        }

        [Fact]
        public void SftpRecordsANewHostKeyAndRefusesAHostWithAnotherKey()
        {
            // The accepted key for SshPort was added in [host]:port form.
            Assert.Contains("[127.0.0.1]:" + upload.SshPort + " " + upload.HostKey + "\n", File.ReadAllText(Path.Combine(upload.Run.Dir, "known_hosts")));
            Assert.Equal("FTPFAILURE", upload.Run.Status(87));
            // The refused host received no file.
            Assert.DoesNotContain("Up87.csv", EngineRun.Shell("ls ~" + UploadRun.SshUser + "/" + upload.SftpFolder));
        }

        [Fact]
        public void ServerUploadsNothing()
        {
            // The Server job completes with its file left only in the local out folder.
            Assert.Equal("COMPLETED", upload.Run.Status(86));
            Assert.False(File.Exists(Path.Combine(upload.FtpRoot, "Up86.csv")));
            Assert.True(File.Exists(Path.Combine(upload.Run.Dir, "out", "Up86.csv")));
        }
    }
}
