// Stand-in for the BACnet gateway (no real device is here): answers the upgrade tool's HTTP
// telegrams (property reads and writes, a write of property DA being the reset) and takes its
// FTP upload into the folder it is started from. It listens on this machine only.
// Start: Device.exe [version hex, default 0B000102] [manufacturer hex, default 00EF] [http port, default 80] [ftp port, default 21]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Device
    {
        public int httpPort;
        public int ftpPort;
        public volatile int restarts;
        private string folder;
        private Dictionary<byte, byte[]> properties = new Dictionary<byte, byte[]>();
        private HttpListener http = new HttpListener();
        private TcpListener ftp;

        // a port 0 is a free one of this machine's
        public Device(string version, string manufacturer, int httpPort, int ftpPort, string folder)
        {
            properties[0x41] = FromHex(version);
            properties[0x0C] = FromHex(manufacturer);
            this.folder = folder;
            ftp = new TcpListener(IPAddress.Loopback, ftpPort);
            ftp.Start();
            this.ftpPort = ((IPEndPoint)ftp.LocalEndpoint).Port;
            if (httpPort == 0)
            {
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                httpPort = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            this.httpPort = httpPort;
            http.Prefixes.Add("http://localhost:" + httpPort + "/");
            http.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
            new Thread(ServeFtp) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            http.Close();
            ftp.Stop();
        }

        private void ServeHttp()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = http.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                string answer = Answer(context.Request.QueryString["x"] ?? context.Request.QueryString["f"]);
                if (answer == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    byte[] body = Encoding.ASCII.GetBytes(answer);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        // telegram: FC read or F6 write, object type (2 bytes), instance, property, count (2), start (2), a write's data
        private string Answer(string telegram)
        {
            try
            {
                byte[] bytes = FromHex(telegram);
                byte property = bytes[4];
                string header = telegram.Substring(2, 16);
                if (bytes[0] == 0xFC && properties.ContainsKey(property))
                {
                    return "FB" + header + BitConverter.ToString(properties[property]).Replace("-", "");
                }
                if (bytes[0] == 0xF6)
                {
                    byte[] data = new byte[bytes.Length - 9];
                    Array.Copy(bytes, 9, data, 0, data.Length);
                    properties[property] = data;
                    if (property == 0xDA)
                    {
                        restarts++;
                        Console.WriteLine("reset, restart " + restarts);
                    }
                    return "F5" + header;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static byte[] FromHex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        private void ServeFtp()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = ftp.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    FtpSession(client.GetStream());
                }
                catch (Exception e)
                {
                    Console.WriteLine("ftp: " + e.Message);
                }
                client.Close();
            }
        }

        private void FtpSession(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            TcpListener data = null;
            string line;

            writer.WriteLine("220 device ready");
            while ((line = reader.ReadLine()) != null)
            {
                int space = line.IndexOf(' ');
                string command = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                switch (command)
                {
                    case "USER":
                        writer.WriteLine("331 password please");
                        break;
                    case "PASS":
                        writer.WriteLine("230 logged in");
                        break;
                    case "PWD":
                        writer.WriteLine("257 \"/\"");
                        break;
                    case "TYPE":
                        writer.WriteLine("200 type set");
                        break;
                    case "PASV":
                        data = new TcpListener(IPAddress.Loopback, 0);
                        data.Start();
                        int port = ((IPEndPoint)data.LocalEndpoint).Port;
                        writer.WriteLine("227 Entering Passive Mode (127,0,0,1," + port / 256 + "," + port % 256 + ")");
                        break;
                    case "STOR":
                        string name = Path.GetFileName(line.Substring(space + 1));
                        writer.WriteLine("150 send " + name);
                        using (TcpClient connection = data.AcceptTcpClient())
                        using (FileStream file = File.Create(Path.Combine(folder, name)))
                        {
                            connection.GetStream().CopyTo(file);
                        }
                        data.Stop();
                        Console.WriteLine("stored " + name);
                        writer.WriteLine("226 stored");
                        break;
                    case "QUIT":
                        writer.WriteLine("221 bye");
                        return;
                    default:
                        writer.WriteLine("502 not implemented");
                        break;
                }
            }
        }

        static void Main(string[] args)
        {
            Device device = new Device(args.Length > 0 ? args[0] : "0B000102", args.Length > 1 ? args[1] : "00EF",
                args.Length > 2 ? int.Parse(args[2]) : 80, args.Length > 3 ? int.Parse(args[3]) : 21, Environment.CurrentDirectory);
            Console.WriteLine("device: http on port " + device.httpPort + ", ftp on port " + device.ftpPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
