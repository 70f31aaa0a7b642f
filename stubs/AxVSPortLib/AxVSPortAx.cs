// Stand-in for the virtual serial port driver's ActiveX control (a device driver, not rebuilt).
// A port "COMn" is a TCP listener on 127.0.0.1, port 20000 + n: an application that connects
// there has opened the port. Only the members the program calls are here; the events that only a
// real driver could produce are declared and never raised.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace AxVSPortLib
{
    /// <summary>
    /// Keeps every created port in one static table keyed by name and shared by all controls under
    /// a lock, so a name such as "COM5" can be created only once per process, and each control
    /// holds at most one port. A background thread per port accepts one connection at a time: it
    /// appends each read to the port's Received buffer and posts OnRxChar with that read's byte
    /// count, and it posts OnOpenClose when a connection starts and ends. These events reach
    /// handlers through BeginInvoke on the owning control's thread, and they are dropped while that
    /// control has no handle or is disposed. ReadArray takes bytes from the front of the Received
    /// buffer, and WriteArray writes straight to the current connection. Attach moves a port to
    /// another control and leaves its old owner without one. Delete and ResetBus stop the listener
    /// and close the connection.
    /// </summary>
    public delegate void _IVSPortAxEvents_OnBaudRateEventHandler(object sender, _IVSPortAxEvents_OnBaudRateEvent e);
    public delegate void _IVSPortAxEvents_OnBreakEventHandler(object sender, _IVSPortAxEvents_OnBreakEvent e);
    public delegate void _IVSPortAxEvents_OnDTREventHandler(object sender, _IVSPortAxEvents_OnDTREvent e);
    public delegate void _IVSPortAxEvents_OnEventEventHandler(object sender, _IVSPortAxEvents_OnEventEvent e);
    public delegate void _IVSPortAxEvents_OnHandflowEventHandler(object sender, _IVSPortAxEvents_OnHandflowEvent e);
    public delegate void _IVSPortAxEvents_OnLineControlEventHandler(object sender, _IVSPortAxEvents_OnLineControlEvent e);
    public delegate void _IVSPortAxEvents_OnOpenCloseEventHandler(object sender, _IVSPortAxEvents_OnOpenCloseEvent e);
    public delegate void _IVSPortAxEvents_OnRINGEventHandler(object sender, _IVSPortAxEvents_OnRINGEvent e);
    public delegate void _IVSPortAxEvents_OnRTSEventHandler(object sender, _IVSPortAxEvents_OnRTSEvent e);
    public delegate void _IVSPortAxEvents_OnRxCharEventHandler(object sender, _IVSPortAxEvents_OnRxCharEvent e);
    public delegate void _IVSPortAxEvents_OnSpecialCharsEventHandler(object sender, _IVSPortAxEvents_OnSpecialCharsEvent e);
    public delegate void _IVSPortAxEvents_OnTimeoutsEventHandler(object sender, _IVSPortAxEvents_OnTimeoutsEvent e);

    public class _IVSPortAxEvents_OnBaudRateEvent { }
    public class _IVSPortAxEvents_OnBreakEvent { }
    public class _IVSPortAxEvents_OnDTREvent { }
    public class _IVSPortAxEvents_OnEventEvent { }
    public class _IVSPortAxEvents_OnHandflowEvent { }
    public class _IVSPortAxEvents_OnLineControlEvent { }
    public class _IVSPortAxEvents_OnRINGEvent { }
    public class _IVSPortAxEvents_OnRTSEvent { }
    public class _IVSPortAxEvents_OnSpecialCharsEvent { }
    public class _IVSPortAxEvents_OnTimeoutsEvent { }

    public class _IVSPortAxEvents_OnOpenCloseEvent
    {
        public bool opened;

        public _IVSPortAxEvents_OnOpenCloseEvent(bool opened)
        {
            this.opened = opened;
        }
    }

    public class _IVSPortAxEvents_OnRxCharEvent
    {
        public int count;

        public _IVSPortAxEvents_OnRxCharEvent(int count)
        {
            this.count = count;
        }
    }

    public class AxVSPortAx : Control, ISupportInitialize
    {
        private static readonly Dictionary<string, Port> Ports = new Dictionary<string, Port>();

        private Port port;

        public event _IVSPortAxEvents_OnBaudRateEventHandler OnBaudRate;
        public event _IVSPortAxEvents_OnBreakEventHandler OnBreak;
        public event _IVSPortAxEvents_OnDTREventHandler OnDTR;
        public event _IVSPortAxEvents_OnEventEventHandler OnEvent;
        public event _IVSPortAxEvents_OnHandflowEventHandler OnHandflow;
        public event _IVSPortAxEvents_OnLineControlEventHandler OnLineControl;
        public event _IVSPortAxEvents_OnOpenCloseEventHandler OnOpenClose;
        public event _IVSPortAxEvents_OnRINGEventHandler OnRING;
        public event _IVSPortAxEvents_OnRTSEventHandler OnRTS;
        public event _IVSPortAxEvents_OnRxCharEventHandler OnRxChar;
        public event _IVSPortAxEvents_OnSpecialCharsEventHandler OnSpecialChars;
        public event _IVSPortAxEvents_OnTimeoutsEventHandler OnTimeouts;

        public AxHost.State OcxState { get; set; }

        public int Baudrate { get; set; }
        public int Parity { get; set; }
        public int Databits { get; set; }
        public int StopBits { get; set; }
        public int ControlHandShake { get; set; }
        public int FlowReplace { get; set; }

        public int[] Wiring { get; private set; }
        public bool CTS { get; private set; }
        public bool DSR { get; private set; }
        public bool DCD { get; private set; }
        public bool RING { get; private set; }

        public bool IsCreated
        {
            get { return port != null; }
        }

        public bool IsOpened
        {
            get { return port != null && port.Client != null; }
        }

        /// <summary>The far end of the application's connection, or "" while the port is closed.</summary>
        public string PortOpenAppPath
        {
            get
            {
                var client = port == null ? null : port.Client;
                return client == null ? "" : client.Client.RemoteEndPoint.ToString();
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public bool CreatePort(string name)
        {
            int number;
            if (port != null || !name.StartsWith("COM") || !int.TryParse(name.Substring(3), out number))
                return false;
            lock (Ports)
            {
                if (Ports.ContainsKey(name)) return false;
                var listener = new TcpListener(IPAddress.Loopback, 20000 + number);
                try
                {
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start();
                }
                catch (SocketException)
                {
                    return false;
                }
                port = new Port(name, listener, this);
                Ports.Add(name, port);
            }
            return true;
        }

        /// <summary>Takes over a port of that name that this stand-in has already created.</summary>
        public bool Attach(string name)
        {
            lock (Ports)
            {
                Port existing;
                if (port != null || !Ports.TryGetValue(name, out existing)) return false;
                existing.Owner.port = null;
                existing.Owner = this;
                port = existing;
            }
            return true;
        }

        public bool Delete()
        {
            lock (Ports)
            {
                if (port == null) return false;
                Ports.Remove(port.Name);
                port.Close();
                port = null;
            }
            return true;
        }

        public bool ResetBus()
        {
            List<Port> all;
            lock (Ports) all = Ports.Values.ToList();
            foreach (var p in all) p.Owner.Delete();
            return true;
        }

        public void SetWiring(int a, int b, int c, int d)
        {
            Wiring = new[] { a, b, c, d };
        }

        public void SetCTS(bool on)
        {
            CTS = on;
        }

        public void SetDSR(bool on)
        {
            DSR = on;
        }

        public void SetDCD(bool on)
        {
            DCD = on;
        }

        public void SetRING(bool on)
        {
            RING = on;
        }

        /// <summary>Up to count of the bytes the application has written, as byte[].</summary>
        public object ReadArray(int count)
        {
            var p = port;
            if (p == null) return new byte[0];
            lock (p.Received)
            {
                var bytes = p.Received.Take(count).ToArray();
                p.Received.RemoveRange(0, bytes.Length);
                return bytes;
            }
        }

        /// <summary>Sends the bytes to the application; they are dropped while none holds the port.</summary>
        public void WriteArray(byte[] data)
        {
            var client = port == null ? null : port.Client;
            if (client == null) return;
            try
            {
                lock (client) client.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception)
            {
            }
        }

        private void Raise(Action raise)
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(raise);
        }

        private class Port
        {
            public readonly string Name;
            public readonly List<byte> Received = new List<byte>();
            public AxVSPortAx Owner;
            public volatile TcpClient Client;
            private readonly TcpListener listener;
            private volatile bool closed;

            public Port(string name, TcpListener listener, AxVSPortAx owner)
            {
                Name = name;
                Owner = owner;
                this.listener = listener;
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public void Close()
            {
                closed = true;
                listener.Stop();
                var client = Client;
                if (client != null) client.Close();
                Client = null;
            }

            private void Serve()
            {
                while (!closed)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Client = client;
                    RaiseOpenClose(true);
                    var buffer = new byte[4096];
                    try
                    {
                        int n;
                        while ((n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                        {
                            lock (Received) Received.AddRange(buffer.Take(n));
                            var owner = Owner;
                            var e = new _IVSPortAxEvents_OnRxCharEvent(n);
                            owner.Raise(() => { if (owner.OnRxChar != null) owner.OnRxChar(owner, e); });
                        }
                    }
                    catch (Exception)
                    {
                    }
                    client.Close();
                    if (closed) return;
                    Client = null;
                    RaiseOpenClose(false);
                }
            }

            private void RaiseOpenClose(bool opened)
            {
                var owner = Owner;
                var e = new _IVSPortAxEvents_OnOpenCloseEvent(opened);
                owner.Raise(() => { if (owner.OnOpenClose != null) owner.OnOpenClose(owner, e); });
            }
        }
    }
}
