// Stand-in for SQL Server, which can't be had on these machines: listens on 127.0.0.1 only and
// speaks as much TDS 7.4 as System.Data.SqlClient needs (pre-login without encryption, login,
// SQL batches), handing each batch to SQLite through Database.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private const byte PreLogin = 0x12;

        private const byte Login7 = 0x10;

        private const byte SqlBatch = 0x01;

        private const byte TabularResult = 0x04;

        private const int MaxPacketSize = 4096;

        /// <summary>
        /// Started as: SqlServer &lt;database file&gt; &lt;port&gt;.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[1], out var port))
            {
                Console.Error.WriteLine("Usage: SqlServer <database file> <port>");
                return 1;
            }

            var database = new Database(args[0]);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"Listening on 127.0.0.1:{port} over {args[0]}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, database)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, Database database)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (ReadMessage(stream, out var type, out var message))
                    {
                        // Other message types, such as RPC requests or attention signals, are read
                        // and dropped without any reply, whereas SQL Server answers both.
                        switch (type)
                        {
                            case PreLogin:
                                Send(stream, PreLoginResponse());
                                break;
                            case Login7:
                                // Any login is accepted without checking its user name or
                                // password, and only LOGINACK and DONE come back, without the
                                // ENVCHANGE tokens for database, language and packet size that SQL
                                // Server sends.
                                Send(stream, LoginResponse());
                                break;
                            case SqlBatch:
                                // ALL_HEADERS comes first; its first DWORD is its whole length.
                                var headers = BitConverter.ToInt32(message, 0);
                                Send(stream, database.Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers)));
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Reads packets up to the one with the end-of-message bit; the reset-connection bits that
        /// pooled connections set are ignored.
        /// </summary>
        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            type = 0;
            message = null;
            byte status;
            do
            {
                if (!ReadExactly(stream, header))
                {
                    return false;
                }

                type = header[0];
                status = header[1];
                var payload = new byte[((header[2] << 8) | header[3]) - header.Length];
                if (!ReadExactly(stream, payload))
                {
                    return false;
                }

                body.Write(payload);
            }
            while ((status & 0x01) == 0);

            message = body.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            try
            {
                stream.ReadExactly(buffer);
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        private static void Send(Stream stream, byte[] message)
        {
            byte packetId = 1;
            var offset = 0;
            do
            {
                // Packets are cut at a fixed 4096 bytes, header included, whatever packet size the
                // login asked for, unlike SQL Server, which uses the negotiated size.
                var length = Math.Min(MaxPacketSize - 8, message.Length - offset);
                var last = offset + length == message.Length;
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(message, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            }
            while (offset < message.Length);
        }

        /// <summary>
        /// VERSION, ENCRYPTION = 0x02 (not supported, so the login is not encrypted either),
        /// INSTOPT and MARS off.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            byte[] options = { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF };
            byte[] data = { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 };
            return [.. options, .. data];
        }

        /// <summary>
        /// LOGINACK for TDS 7.4, then DONE.
        /// </summary>
        private static byte[] LoginResponse()
        {
            var name = Encoding.Unicode.GetBytes("SqlServerStandIn");
            var writer = new BinaryWriter(new MemoryStream());
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            writer.Write((byte)0x01);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write((byte)(name.Length / 2));
            writer.Write(name);
            writer.Write(new byte[] { 16, 0, 0, 0 });
            Database.WriteDone(writer, 0, 0, 0);
            return ((MemoryStream)writer.BaseStream).ToArray();
        }
    }
}
