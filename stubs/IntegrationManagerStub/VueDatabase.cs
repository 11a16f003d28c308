// STAND-IN: the VUE SQL Server database, as far as ProcessEngine uses it. It speaks enough TDS on a
// loopback port for SqlClient to log in without encryption and run the one stored procedure the
// engine calls, USP_IM_FailIntegration; anything else is answered with a TDS error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace IntegrationManagerStub
{
    public class VueDatabase
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, Rpc = 0x03, Attention = 0x06, TabularResult = 0x04;
        private readonly StandIn standIn;
        private readonly TcpListener listener;

        public VueDatabase(StandIn standIn, int port)
        {
            this.standIn = standIn;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while (ReadMessage(stream, out type, out message))
                    {
                        if (type == PreLogin)
                        {
                            Send(stream, PreLoginResponse());
                        }
                        else if (type == Login7)
                        {
                            Send(stream, LoginResponse(message));
                        }
                        else if (type == Rpc)
                        {
                            Send(stream, RunProcedure(message));
                        }
                        else if (type == Attention)
                        {
                            Send(stream, Done(0xFD, 0x0020));
                        }
                        else
                        {
                            Send(stream, Error("The VUE database stand-in runs only USP_IM_FailIntegration."));
                        }
                    }
                }
                catch (Exception ex)
                {
                    standIn.Log("DATABASE connection ended: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads packets up to the one marked end of message.
        /// </summary>
        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            MemoryStream payload = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header, 8))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body, body.Length))
                {
                    message = null;
                    return false;
                }
                payload.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            message = payload.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            byte[] packet = new byte[payload.Length + 8];
            packet[0] = TabularResult;
            packet[1] = 0x01;
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            // The SPID bytes stay zero, and every reply goes out as a single packet. SQL Server
            // puts the session id here and splits replies at the negotiated packet size.
            packet[6] = 1;
            Array.Copy(payload, 0, packet, 8, payload.Length);
            stream.Write(packet, 0, packet.Length);
        }

        /// <summary>
        /// VERSION, ENCRYPTION (not supported), INSTOPT and MARS options.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            byte[] options = { 0x00, 0x01, 0x02, 0x04 };
            byte[][] values = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            MemoryStream response = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                response.Write(new byte[] { options[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length }, 0, 5);
                offset += values[i].Length;
            }
            response.WriteByte(0xFF);
            foreach (byte[] value in values)
            {
                response.Write(value, 0, value.Length);
            }
            return response.ToArray();
        }

        /// <summary>
        /// ENVCHANGE with the default collation (Latin1_General_CI_AS, which SqlClient writes into
        /// string parameters), LOGINACK with the TDS version the client asked for, then DONE.
        /// </summary>
        private static byte[] LoginResponse(byte[] login)
        {
            // No credentials are checked, and every LOGIN7 is acknowledged; SQL Server
            // authenticates the login and may refuse it.
            MemoryStream response = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(response);
            byte[] programName = Encoding.Unicode.GetBytes("VUE stand-in");
            // Only a collation ENVCHANGE is sent. SQL Server also reports database, language and
            // packet-size changes and informational messages at login.
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + programName.Length + 4));
            writer.Write((byte)0x01);
            writer.Write(new[] { login[7], login[6], login[5], login[4] });
            writer.Write((byte)(programName.Length / 2));
            writer.Write(programName);
            writer.Write(new byte[] { 1, 0, 0, 0 });
            writer.Write(Done(0xFD, 0));
            return response.ToArray();
        }

        /// <summary>
        /// Runs USP_IM_FailIntegration(@aUploadFileDetailID, @aExceptionMessage): the job gets
        /// FAILURE and the message.
        /// </summary>
        private byte[] RunProcedure(byte[] request)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(request), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadUInt32(); // ALL_HEADERS
            int nameLength = reader.ReadUInt16();
            // A procedure sent by ProcID, as SqlClient does for sp_executesql, becomes "#" plus
            // the id and never matches, whereas SQL Server runs that system procedure.
            string procedure = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16(); // option flags
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte(); // status flags
                parameters[name] = ReadValue(reader);
            }
            standIn.Log("DATABASE EXEC " + procedure);
            if (!string.Equals(procedure, "USP_IM_FailIntegration", StringComparison.OrdinalIgnoreCase)
                || !(parameters.ContainsKey("@aUploadFileDetailID") && parameters.ContainsKey("@aExceptionMessage")))
            {
                return Error("Could not find stored procedure '" + procedure + "' with those parameters.");
            }
            try
            {
                lock (standIn.Data)
                {
                    standIn.SetStatus(standIn.Integration(Convert.ToInt32(parameters["@aUploadFileDetailID"])), "FAILURE", Convert.ToString(parameters["@aExceptionMessage"]));
                }
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
            MemoryStream response = new MemoryStream();
            response.Write(new byte[] { 0x79, 0, 0, 0, 0 }, 0, 5); // RETURNSTATUS 0
            byte[] done = Done(0xFE, 0);
            response.Write(done, 0, done.Length);
            return response.ToArray();
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value: int (INTN) and nvarchar, PLP included.
        /// </summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0x26)
            {
                reader.ReadByte();
                int length = reader.ReadByte();
                return length == 0 ? null : (object)(length == 8 ? reader.ReadInt64() : length == 4 ? reader.ReadInt32() : length == 2 ? reader.ReadInt16() : reader.ReadByte());
            }
            if (type == 0xE7)
            {
                int maxLength = reader.ReadUInt16();
                reader.ReadBytes(5); // collation
                if (maxLength != 0xFFFF)
                {
                    int length = reader.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                }
                if (reader.ReadUInt64() == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream text = new MemoryStream();
                for (uint chunk = reader.ReadUInt32(); chunk > 0; chunk = reader.ReadUInt32())
                {
                    text.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
                }
                return Encoding.Unicode.GetString(text.ToArray());
            }
            // Other types end the connection through the catch in Serve; SQL Server accepts every
            // TDS data type.
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }

        private static byte[] Error(string message)
        {
            MemoryStream response = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(response);
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("VUE");
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            // Every error gets number 50000, state 1 and severity 16, whereas SQL Server gives
            // each message its own number.
            writer.Write(50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)(text.Length / 2));
            writer.Write(text);
            writer.Write((byte)(server.Length / 2));
            writer.Write(server);
            writer.Write((byte)0);
            writer.Write(0);
            writer.Write(Done(0xFD, 0x0002));
            return response.ToArray();
        }

        private static byte[] Done(byte token, ushort status)
        {
            // Current command and row count stay zero, where SQL Server fills them in.
            byte[] done = new byte[13];
            done[0] = token;
            done[1] = (byte)status;
            done[2] = (byte)(status >> 8);
            return done;
        }
    }
}
