// Stand-in for the IP Bridge device (a device, not rebuilt): its HTTP JSON API as the program
// calls it, a serial line looped back as with a loopback plug, and the answer to the UDP
// discovery probe "PIN#".
//   mono IpBridge.exe USERNAME PASSWORD ADDRESS PORT [DISCOVERYPORT]
// DISCOVERYPORT is the UDP port the probe is answered on (2000); 0 turns discovery off.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IpBridge
{
    public class Device : IDisposable
    {
        private readonly string username;
        private readonly string password;
        private readonly string address;
        private readonly HttpListener http = new HttpListener();
        private readonly UdpClient discovery;
        private readonly HashSet<string> sessions = new HashSet<string>();
        // What the serial line has looped back and no subscriber has moved past yet, each piece under
        // the timestamp it arrived with.
        private readonly List<KeyValuePair<long, byte[]>> serial = new List<KeyValuePair<long, byte[]>>();
        private long lastTimestamp;

        public Device(string username, string password, string address, int port, int discoveryPort)
        {
            this.username = username;
            this.password = password;
            this.address = address + ":" + port;
            http.Prefixes.Add("http://" + this.address + "/");
            http.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
            if (discoveryPort != 0)
            {
                discovery = new UdpClient(discoveryPort);
                new Thread(AnswerProbes) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            http.Close();
            if (discovery != null) discovery.Close();
        }

        private static void Main(string[] args)
        {
            using (new Device(args[0], args[1], args[2], int.Parse(args[3]), args.Length > 4 ? int.Parse(args[4]) : 2000))
            {
                Console.WriteLine("IP Bridge stand-in at http://" + args[2] + ":" + args[3] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void AnswerProbes()
        {
            var answer = Encoding.ASCII.GetBytes("IP Bridge stand-in IP: " + address + ", serial: loopback");
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var probe = discovery.Receive(ref from);
                    if (Encoding.ASCII.GetString(probe) == "PIN#")
                        discovery.Send(answer, answer.Length, new IPEndPoint(from.Address, 2000));
                }
            }
            catch (Exception)
            {
                // the socket was closed
            }
        }

        private void ServeHttp()
        {
            while (http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = http.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            JObject answer;
            try
            {
                var request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                answer = Answer(context.Request.Url.AbsolutePath, request);
            }
            catch (Exception e)
            {
                answer = Error(e.Message);
            }
            var body = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            try
            {
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the program went away
            }
        }

        private JObject Answer(string path, JObject request)
        {
            if (path == "/ajax/login")
            {
                if ((string)request["username"] != username || (string)request["password"] != password)
                    return Error("Wrong username or password");
                var session = Guid.NewGuid().ToString("N");
                lock (sessions) sessions.Add(session);
                var answer = Error("");
                answer["session"] = session;
                return answer;
            }
            bool known;
            lock (sessions) known = sessions.Contains((string)request["session"] ?? "");
            if (!known) return Error("Unknown session");
            switch (path)
            {
                case "/ajax/checkSession":
                    return Error("");
                case "/ajax/sendChannelData":
                    if ((string)request["channel"] != "serial") return Error("Unknown channel");
                    Loop(Convert.FromBase64String((string)request["data"]));
                    return Error("");
                case "/ajax/subscribeSerialData":
                    return Subscribe((int)request["timeout"], long.Parse((string)request["timestamp"]));
            }
            return Error("Unknown request");
        }

        private static JObject Error(string message)
        {
            return new JObject { { "errorMessage", message } };
        }

        /// <summary>Bytes sent to the serial line come straight back on it.</summary>
        private void Loop(byte[] data)
        {
            lock (serial)
            {
                // Timestamps follow the clock, so one from an earlier run never hides new bytes.
                lastTimestamp = Math.Max(lastTimestamp + 1, DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
                serial.Add(new KeyValuePair<long, byte[]>(lastTimestamp, data));
                Monitor.PulseAll(serial);
            }
        }

        /// <summary>Drops the bytes at or below timestamp, which the subscriber has had, and waits up
        /// to timeout ms for serial bytes newer than it.</summary>
        private JObject Subscribe(int timeout, long timestamp)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeout);
            lock (serial)
            {
                serial.RemoveAll(piece => piece.Key <= timestamp);
                while (lastTimestamp <= timestamp)
                {
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(serial, left)) break;
                }
                var data = serial.SelectMany(piece => piece.Value).ToArray();
                var answer = Error("");
                answer["timestamp"] = Math.Max(timestamp, lastTimestamp).ToString();
                answer["data"] = Convert.ToBase64String(data);
                return answer;
            }
        }
    }
}
