using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace PELTANIX.VUE.IntegrationManager.FTP
{
    /// <summary>
    /// A plain FTP client: logs in, changes to the remote path when one is set, and stores files
    /// in binary mode over a passive data connection. A reply the server should not give throws
    /// with that reply.
    /// </summary>
    public class FTPFactory
    {
        private string remoteHost = "localhost";
        private int remotePort = 21;
        private string remoteUser = "anonymous";
        private string remotePass = "";
        private string remotePath = "";
        private TcpClient controlClient;
        private StreamReader controlReader;
        private NetworkStream controlStream;

        public void setRemoteHost(string remoteHost)
        {
            this.remoteHost = remoteHost;
        }

        public void setRemotePort(int remotePort)
        {
            this.remotePort = remotePort;
        }

        public void setRemoteUser(string remoteUser)
        {
            this.remoteUser = remoteUser;
        }

        public void setRemotePass(string remotePass)
        {
            this.remotePass = remotePass;
        }

        public void setRemotePath(string remotePath)
        {
            this.remotePath = remotePath;
        }

        /// <summary>
        /// Uploads the local file under its own name.
        /// </summary>
        public void upload(string fileName)
        {
            if (controlClient == null)
            {
                login();
            }
            sendCommand("TYPE I", 200);
            string reply = sendCommand("PASV", 227);
            Match address = Regex.Match(reply, @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
            string dataHost = string.Join(".", address.Groups[1].Value, address.Groups[2].Value, address.Groups[3].Value, address.Groups[4].Value);
            int dataPort = int.Parse(address.Groups[5].Value) * 256 + int.Parse(address.Groups[6].Value);
            using (TcpClient dataClient = new TcpClient(dataHost, dataPort))
            {
                sendCommand("STOR " + Path.GetFileName(fileName), 125, 150);
                using (FileStream input = File.OpenRead(fileName))
                using (NetworkStream dataStream = dataClient.GetStream())
                {
                    input.CopyTo(dataStream);
                }
            }
            readReply(226, 250);
        }

        /// <summary>
        /// Says QUIT and closes the connection. Calling it again does nothing, and a connection
        /// the server has already closed is closed without an error.
        /// </summary>
        public void close()
        {
            if (controlClient == null)
            {
                return;
            }
            try
            {
                sendCommand("QUIT", 221);
            }
            catch (IOException)
            {
            }
            finally
            {
                controlClient.Close();
                controlClient = null;
            }
        }

        private void login()
        {
            controlClient = new TcpClient(remoteHost, remotePort);
            controlStream = controlClient.GetStream();
            controlReader = new StreamReader(controlStream, Encoding.ASCII);
            readReply(220);
            string reply = sendCommand("USER " + remoteUser, 230, 331);
            if (reply.StartsWith("331"))
            {
                sendCommand("PASS " + remotePass, 230, 202);
            }
            if (remotePath.Length > 0)
            {
                sendCommand("CWD " + remotePath, 250);
            }
        }

        private string sendCommand(string command, params int[] expectedCodes)
        {
            byte[] line = Encoding.ASCII.GetBytes(command + "\r\n");
            controlStream.Write(line, 0, line.Length);
            return readReply(expectedCodes);
        }

        /// <summary>
        /// Reads one reply, following a multi-line reply to its last line, and throws unless its
        /// code is one of the expected ones.
        /// </summary>
        private string readReply(params int[] expectedCodes)
        {
            string line = controlReader.ReadLine();
            if (line == null)
            {
                throw new IOException("The FTP server closed the connection.");
            }
            if (line.Length > 3 && line[3] == '-')
            {
                string lastLinePrefix = line.Substring(0, 3) + " ";
                string next = line;
                while (next != null && !next.StartsWith(lastLinePrefix))
                {
                    next = controlReader.ReadLine();
                }
            }
            int code;
            if (line.Length < 3 || !int.TryParse(line.Substring(0, 3), out code) || Array.IndexOf(expectedCodes, code) < 0)
            {
                throw new IOException(line);
            }
            return line;
        }
    }
}
