// Stand-in for SQL Server (which cannot be had on these machines) serving the OSCdb database to
// WcfServiceQuery and XML2MSS through their own System.Data.SqlClient code. It answers
// SQL Server Resolution Protocol requests for instance ACA on UDP 127.0.0.1:1434, speaks TDS on
// 127.0.0.1 (PRELOGIN without encryption, LOGIN7 with SQL or integrated NTLM sign-in, which it
// accepts without checking: it stands in for the sign-in too), and hands the SQL to SQLite.
// Start: mono SqlServerStandIn.exe [--port 1433] schema.sql [data.sql ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        private static Engine engine;
        private static int port = 1433;

        public static void Main(string[] args)
        {
            engine = new Engine();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port")
                {
                    port = int.Parse(args[++i]);
                }
                else
                {
                    engine.Load(args[i]);
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AnswerBrowser) { IsBackground = true }.Start();
            Console.WriteLine("SQL Server stand-in: instance ACA on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>SSRP: a CLNT_UCAST_INST request (0x04, instance name) gets the instance's TCP port.</summary>
        private static void AnswerBrowser()
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udp.Receive(ref from);
                // The requested instance name is never read. Any request of these three kinds gets
                // the reply for instance ACA, whereas the SQL Server Browser answers only for
                // instances it has.
                if (request.Length > 0 && (request[0] == 0x04 || request[0] == 0x03 || request[0] == 0x02))
                {
                    byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;ACA;IsClustered;No;Version;11.0.2100.60;tcp;" + port + ";;");
                    byte[] reply = new byte[3 + text.Length];
                    reply[0] = 0x05;
                    BitConverter.GetBytes((ushort)text.Length).CopyTo(reply, 1);
                    text.CopyTo(reply, 3);
                    udp.Send(reply, reply.Length, from);
                }
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    new Session(client.GetStream(), engine).Run();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection closed: " + e.Message);
            }
        }
    }

    /// <summary>One client connection speaking TDS 7.4.</summary>
    public class Session
    {
        private const byte Tabular = 0x04;
        private readonly Stream stream;
        private readonly Engine engine;
        private int packetSize = 4096;
        private string database = "master";

        public Session(Stream stream, Engine engine)
        {
            this.stream = stream;
            this.engine = engine;
        }

        public void Run()
        {
            byte type;
            byte[] message;
            while ((message = Receive(out type)) != null)
            {
                switch (type)
                {
                case 0x12:
                    Send(PreLogin());
                    break;
                case 0x10:
                    Send(Login(message));
                    break;
                case 0x11:
                    Send(LoginAck());
                    break;
                case 0x01:
                    Send(Batch(message));
                    break;
                case 0x03:
                    Send(Rpc(message));
                    break;
                // Transaction-manager requests land here and get only an empty DONE. Transactions
                // begun or committed through them have no effect, unlike SQL Server.
                default:
                    TdsWriter done = new TdsWriter();
                    done.Done(0xFD, (ushort)(type == 0x06 ? 0x20 : 0), 0);
                    Send(done);
                    break;
                }
            }
        }

        private byte[] Receive(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(header, 8))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(payload, payload.Length))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private void Send(TdsWriter writer)
        {
            byte[] payload = writer.ToArray();
            int offset = 0;
            byte id = 1;
            do
            {
                int length = Math.Min(packetSize - 8, payload.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = Tabular;
                packet[1] = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[5] = 51;
                packet[6] = id++;
                Array.Copy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < payload.Length);
            stream.Flush();
        }

        /// <summary>PRELOGIN answer: version, no encryption, instance accepted, thread id, no MARS.</summary>
        private static TdsWriter PreLogin()
        {
            TdsWriter w = new TdsWriter();
            byte[][] options = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte((byte)i);
                w.UShortBigEndian((ushort)offset);
                w.UShortBigEndian((ushort)options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] option in options)
            {
                w.Bytes(option);
            }
            return w;
        }

        private TdsWriter Login(byte[] login)
        {
            packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(login, 8)));
            int databaseOffset = BitConverter.ToUInt16(login, 68), databaseLength = BitConverter.ToUInt16(login, 70);
            if (databaseLength > 0)
            {
                // The database name is only echoed back in the login acknowledgement. Engine runs
                // every statement against its one shared database whatever name was given.
                database = Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);
            }
            if ((login[25] & 0x80) == 0)
            {
                return LoginAck();
            }
            byte[] sspi = new byte[BitConverter.ToUInt16(login, 80)];
            Array.Copy(login, BitConverter.ToUInt16(login, 78), sspi, 0, sspi.Length);
            TdsWriter w = new TdsWriter();
            byte[] token = Ntlm.Challenge(sspi);
            w.Byte(0xED);
            w.UShort((ushort)token.Length);
            w.Bytes(token);
            return w;
        }

        private TdsWriter LoginAck()
        {
            TdsWriter w = new TdsWriter();
            w.EnvChange(1, database, "master");
            w.EnvChange(2, "us_english", "");
            w.Byte(0xE3);
            w.UShort(8);
            w.Byte(7);
            w.Byte(5);
            w.Bytes(TdsWriter.Collation);
            w.Byte(0);
            w.EnvChange(4, packetSize.ToString(), "4096");
            const string program = "Microsoft SQL Server";
            w.Byte(0xAD);
            w.UShort((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0, 0, 4 });
            w.BVarChar(program);
            w.Bytes(new byte[] { 11, 0, 0x08, 0x34 });
            w.Done(0xFD, 0, 0);
            return w;
        }

        private TdsWriter Batch(byte[] message)
        {
            int start = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            TdsWriter w = new TdsWriter();
            try
            {
                List<Result> results = engine.Execute(sql, null);
                for (int i = 0; i < results.Count; i++)
                {
                    w.Result(results[i]);
                    w.Done(0xFD, (ushort)(0x10 | (i + 1 < results.Count ? 0x01 : 0)), results[i].RowsAffected);
                }
                if (results.Count == 0)
                {
                    w.Done(0xFD, 0, 0);
                }
            }
            catch (SqlError e)
            {
                w.Error(e.Message);
                w.Done(0xFD, 0x02, 0);
            }
            return w;
        }

        private TdsWriter Rpc(byte[] message)
        {
            TdsReader r = new TdsReader(message, BitConverter.ToInt32(message, 0));
            ushort nameLength = r.UShort();
            string procedure = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
            r.UShort();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (!r.AtEnd)
            {
                string name = r.Chars(r.Byte());
                // This skipped byte is the parameter's status, which marks output parameters. No
                // RETURNVALUE token is ever sent, so output parameters come back without a value,
                // unlike SQL Server.
                r.Byte();
                parameters.Add(new KeyValuePair<string, object>(name, r.Value()));
            }
            TdsWriter w = new TdsWriter();
            try
            {
                Dictionary<string, object> named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                int first = procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
                for (int i = first; i < parameters.Count; i++)
                {
                    named[parameters[i].Key] = parameters[i].Value;
                }
                List<Result> results = first == 2 ? engine.Execute((string)parameters[0].Value, named) : engine.Call(procedure, named);
                foreach (Result result in results)
                {
                    w.Result(result);
                    w.Done(0xFF, 0x11, result.RowsAffected);
                }
                // The RETURNSTATUS token always carries 0, even where the procedure body would
                // return a different value in SQL Server.
                w.Byte(0x79);
                w.Int(0);
                w.Done(0xFE, 0, 0);
            }
            catch (SqlError e)
            {
                w.Error(e.Message);
                w.Done(0xFE, 0x02, 0);
            }
            return w;
        }
    }
}
