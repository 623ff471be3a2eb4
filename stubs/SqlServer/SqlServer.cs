// Stand-in for a SQL Server instance, for running ValdaVex where no SQL Server can be had.
// It speaks the wire protocol (TDS 7.4, no encryption) that System.Data.SqlClient uses, on 127.0.0.1 only:
// the browser on UDP 1434 and the instance on a free TCP port. It understands only what ValdaVex sends;
// a database is a file <folder>/Data/<name>.mdf, and <folder>/Backup is the instance's backup folder.
// Start: dotnet run --project stubs/SqlServer -- <INSTANCE> <SA password> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class SqlServer : IDisposable
    {
        private static readonly byte[] _Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly string _InstanceName;
        private readonly string _SAPwd;
        private readonly string _Folder;
        private readonly UdpClient _Browser;
        private readonly TcpListener _Listener;


        public SqlServer(string valInstanceName, string valSAPwd, string valFolder)
        {
            _InstanceName = valInstanceName;
            _SAPwd = valSAPwd;
            _Folder = Path.GetFullPath(valFolder);
            Directory.CreateDirectory(Path.Combine(_Folder, "Backup"));
            Directory.CreateDirectory(DataPath());
            File.WriteAllBytes(Path.Combine(DataPath(), "master.mdf"), new byte[0]);
            _Listener = new TcpListener(IPAddress.Loopback, 0);
            _Listener.Start();
            _Browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(Browse) { IsBackground = true }.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }


        static void Main(string[] args)
        {
            using (new SqlServer(args[0], args[1], args[2]))
            {
                Console.WriteLine("SQL Server stand-in " + args[0] + " on 127.0.0.1, folder " + Path.GetFullPath(args[2]));
                Thread.Sleep(Timeout.Infinite);
            }
        }


        public void Dispose()
        {
            _Browser.Close();
            _Listener.Stop();
        }


        private string DataPath()
        {
            return Path.Combine(_Folder, "Data");
        }


        private string DbFile(string valDbName, string valExtension)
        {
            return Path.Combine(DataPath(), valDbName + valExtension);
        }


        private void Browse()
        {
            try
            {
                while (true)
                {
                    IPEndPoint client = null;
                    byte[] request = _Browser.Receive(ref client);
                    string name = Encoding.ASCII.GetString(request, 1, Math.Max(request.Length - 2, 0));
                    if (request[0] == 0x04 && name.Equals(_InstanceName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The version is a fixed string, whereas SQL Server Browser reports the
                        // version of the instance that is actually installed.
                        byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Dns.GetHostName() + ";InstanceName;" + _InstanceName
                            + ";IsClustered;No;Version;15.0.2000.5;tcp;" + ((IPEndPoint)_Listener.LocalEndpoint).Port + ";;");
                        // Only unicast instance requests (first byte 0x04) get an answer; the real
                        // browser also answers broadcast and other SSRP request types.
                        byte[] reply = new byte[] { 0x05, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();
                        _Browser.Send(reply, reply.Length, client);
                    }
                }
            }
            catch (Exception)
            {
                // The socket was closed: the server stopped.
            }
        }


        private void Listen()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _Listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The socket was closed: the server stopped.
            }
        }


        private void Serve(TcpClient valClient)
        {
            using (valClient)
            {
                try
                {
                    NetworkStream stream = valClient.GetStream();
                    byte[] payload;
                    int type;
                    while ((payload = ReadMessage(stream, out type)) != null)
                    {
                        List<byte> reply = new List<byte>();
                        if (type == 0x12)
                        {
                            // The pre-login reply is fixed, whatever the client asks for, so
                            // encryption is never negotiated as SQL Server would.
                            reply.AddRange(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0 });
                        }
                        else if (type == 0x10)
                        {
                            Login(payload, reply);
                        }
                        else if (type == 0x01)
                        {
                            Batch(Encoding.Unicode.GetString(payload, ReadInt(payload, 0), payload.Length - ReadInt(payload, 0)), reply);
                        }
                        else if (type == 0x03)
                        {
                            Rpc(payload, reply);
                        }
                        else
                        {
                            Done(reply, 0x20, 0);
                        }
                        WriteMessage(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client left without a word.
                }
            }
        }


        private static byte[] ReadMessage(NetworkStream valStream, out int outType)
        {
            List<byte> retVal = new List<byte>();
            byte[] header = new byte[8];
            outType = 0;
            do
            {
                if (!ReadFully(valStream, header))
                {
                    return null;
                }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                ReadFully(valStream, body);
                retVal.AddRange(body);
                outType = header[0];
            }
            while ((header[1] & 0x01) == 0);
            return retVal.ToArray();
        }


        private static bool ReadFully(NetworkStream valStream, byte[] refBuffer)
        {
            int read = 0;
            while (read < refBuffer.Length)
            {
                int count = valStream.Read(refBuffer, read, refBuffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }


        private static void WriteMessage(NetworkStream valStream, byte[] valPayload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(4096 - 8, valPayload.Length - offset);
                int length = size + 8;
                bool last = offset + size == valPayload.Length;
                valStream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 }, 0, 8);
                valStream.Write(valPayload, offset, size);
                offset += size;
            }
            while (offset < valPayload.Length);
        }


        private void Login(byte[] valPayload, List<byte> refReply)
        {
            string user = Encoding.Unicode.GetString(valPayload, ReadShort(valPayload, 40), ReadShort(valPayload, 42) * 2);
            byte[] pwd = valPayload.Skip(ReadShort(valPayload, 44)).Take(ReadShort(valPayload, 46) * 2)
                .Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
            // Only the SA login is accepted; a real instance checks every login it has defined.
            if (!user.Equals("SA", StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(pwd) != _SAPwd)
            {
                Error(refReply, 18456, 14, "Login failed for user '" + user + "'.");
                return;
            }
            refReply.AddRange(new byte[] { 0xE3, 8, 0, 7, 5 });
            refReply.AddRange(_Collation);
            refReply.Add(0);
            byte[] program = BVarchar("Microsoft SQL Server");
            Token(refReply, 0xAD, new byte[] { 0x01, 0x74, 0, 0, 0x04 }.Concat(program).Concat(new byte[] { 15, 0, 0x07, 0xD0 }).ToArray());
            Done(refReply, 0, 0);
        }


        private void Batch(string valSql, List<byte> refReply)
        {
            Match match;
            if (valSql.Contains("xp_instance_regread") && valSql.Contains("BackupDirectory"))
            {
                refReply.AddRange(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 0x01, 0, 0xE7, 0x40, 0x1F });
                refReply.AddRange(_Collation);
                refReply.AddRange(BVarchar("Valor"));
                byte[] value = Encoding.Unicode.GetBytes(Path.Combine(_Folder, "Backup"));
                refReply.AddRange(new byte[] { 0xD1, (byte)value.Length, (byte)(value.Length >> 8) });
                refReply.AddRange(value);
                Done(refReply, 0x10, 1);
            }
            else if ((match = Regex.Match(valSql, @"^\s*ALTER DATABASE \[((?:[^\]]|\]\])*)\] SET SINGLE_USER", RegexOptions.IgnoreCase)).Success)
            {
                string name = match.Groups[1].Value.Replace("]]", "]");
                // Only the database's existence is checked; SQL Server would actually switch the
                // database to single-user mode.
                if (File.Exists(DbFile(name, ".mdf")))
                {
                    Done(refReply, 0, 0);
                }
                else
                {
                    Error(refReply, 5011, 14, "User does not have permission to alter database '" + name
                        + "', the database does not exist, or the database is not in a state that allows access checks.");
                }
            }
            else if ((match = Regex.Match(valSql, @"^\s*DROP DATABASE \[((?:[^\]]|\]\])*)\]\s*$", RegexOptions.IgnoreCase)).Success)
            {
                string name = match.Groups[1].Value.Replace("]]", "]");
                if (File.Exists(DbFile(name, ".mdf")))
                {
                    File.Delete(DbFile(name, ".mdf"));
                    File.Delete(DbFile(name, ".ldf"));
                    Done(refReply, 0, 0);
                }
                else
                {
                    Error(refReply, 3701, 11, "Cannot drop the database '" + name + "', because it does not exist or you do not have permission.");
                }
            }
            else if ((match = Regex.Match(valSql, @"@nombreBD varchar\((\d+)\);.*SET @nombreBD='((?:[^']|'')*)'.*if db_id\(@nombreBD\) is null\s+EXECUTE \('\s*RESTORE DATABASE .*DISK = N''((?:[^']|'''')*)''", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            {
                string name = match.Groups[2].Value.Replace("''", "'");
                name = name.Substring(0, Math.Min(name.Length, int.Parse(match.Groups[1].Value)));
                Restore(name, match.Groups[3].Value.Replace("''''", "'"), refReply);
            }
            else
            {
                Error(refReply, 50000, 16, "The SQL Server stand-in does not understand: " + valSql);
            }
        }


        private void Restore(string valDbName, string valBackupPath, List<byte> refReply)
        {
            if (File.Exists(DbFile(valDbName, ".mdf")))
            {
                Done(refReply, 0, 0);
            }
            else if (!File.Exists(valBackupPath))
            {
                Error(refReply, 3201, 16, "Cannot open backup device '" + valBackupPath
                    + "'. Operating system error 2(The system cannot find the file specified.).", true);
                Error(refReply, 3013, 16, "RESTORE DATABASE is terminating abnormally.");
            }
            else
            {
                byte[] backup = File.ReadAllBytes(valBackupPath);
                // Only the first four bytes are checked, whereas SQL Server reads and validates
                // the whole media header.
                if (!backup.Take(4).SequenceEqual(Encoding.ASCII.GetBytes("TAPE")))
                {
                    Error(refReply, 3241, 16, "The media family on device '" + valBackupPath
                        + "' is incorrectly formed. SQL Server cannot process this media family.", true);
                    Error(refReply, 3013, 16, "RESTORE DATABASE is terminating abnormally.");
                }
                else
                {
                    // The database file becomes a byte copy of the backup; a real restore builds
                    // data and log files from the backup contents and applies any MOVE options.
                    File.WriteAllBytes(DbFile(valDbName, ".mdf"), backup);
                    File.WriteAllBytes(DbFile(valDbName, ".ldf"), new byte[0]);
                    Done(refReply, 0, 0);
                }
            }
        }


        private void Rpc(byte[] valPayload, List<byte> refReply)
        {
            int offset = ReadInt(valPayload, 0) + 6;
            List<string> values = new List<string>();
            while (offset < valPayload.Length)
            {
                offset += 1 + valPayload[offset] * 2 + 1;
                if (valPayload[offset] != 0xE7)
                {
                    break;
                }
                int length = ReadShort(valPayload, offset + 8);
                values.Add(Encoding.Unicode.GetString(valPayload, offset + 10, length));
                offset += 10 + length;
            }
            if (values.Count == 3 && Regex.IsMatch(values[0], @"^\s*SELECT db_id\(@\w+\)\s*$", RegexOptions.IgnoreCase))
            {
                // Database ids are positions in the name-sorted list of files, starting at 5, so
                // one name's id can change when others are created or dropped. master is left out,
                // so db_id of master gives null here, while SQL Server returns 1.
                List<string> names = Directory.GetFiles(DataPath(), "*.mdf").Select(Path.GetFileNameWithoutExtension)
                    .Where(n => n != "master").OrderBy(n => n, StringComparer.Ordinal).ToList();
                int index = names.IndexOf(values[2]);
                refReply.AddRange(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 0x01, 0, 0x26, 4, 0 });
                refReply.AddRange(index < 0 ? new byte[] { 0xD1, 0 } : new byte[] { 0xD1, 4 }.Concat(BitConverter.GetBytes(5 + index)));
                Done(refReply, 0x10, 1);
            }
            else
            {
                Error(refReply, 50000, 16, "The SQL Server stand-in does not understand the call: " + string.Join(" | ", values));
            }
        }


        private static void Error(List<byte> refReply, int valNumber, byte valClass, string valMessage, bool valMore = false)
        {
            byte[] message = Encoding.Unicode.GetBytes(valMessage);
            Token(refReply, 0xAA, BitConverter.GetBytes(valNumber).Concat(new byte[] { 1, valClass, (byte)valMessage.Length, (byte)(valMessage.Length >> 8) })
                .Concat(message).Concat(BVarchar(Environment.MachineName)).Concat(new byte[] { 0, 1, 0, 0, 0 }).ToArray());
            Done(refReply, valMore ? 0x03 : 0x02, 0);
        }


        private static void Token(List<byte> refReply, byte valToken, byte[] valData)
        {
            refReply.Add(valToken);
            refReply.Add((byte)valData.Length);
            refReply.Add((byte)(valData.Length >> 8));
            refReply.AddRange(valData);
        }


        private static void Done(List<byte> refReply, int valStatus, long valRowCount)
        {
            refReply.AddRange(new byte[] { 0xFD, (byte)valStatus, 0, 0, 0 });
            refReply.AddRange(BitConverter.GetBytes(valRowCount));
        }


        private static byte[] BVarchar(string valText)
        {
            return new[] { (byte)valText.Length }.Concat(Encoding.Unicode.GetBytes(valText)).ToArray();
        }


        private static int ReadShort(byte[] valData, int valOffset)
        {
            return valData[valOffset] | valData[valOffset + 1] << 8;
        }


        private static int ReadInt(byte[] valData, int valOffset)
        {
            return BitConverter.ToInt32(valData, valOffset);
        }
    }
}
