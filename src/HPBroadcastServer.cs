using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace HPBroadcastServer
{
    /// <summary>
    /// Objeto usado para encapsular el contenido de una comunicación
    /// </summary>
    class StateObject
    {         
        // Tamaño en bytes del buffer con el que se realizan las comunicaciones.
        public static int BufferSize = 1024;

        // Cliente y buffer que contienen lo que se ha recibido/enviado.
        public Socket workSocket = null;
        public byte[] buffer = new byte[BufferSize];

        // Cadena usada para guardar lo recibido/enviado.
        public StringBuilder sb = new StringBuilder();
    }
    public class HPBroadcastServerWinService : ServiceBase
    {
        // Thread signal.
        private static ManualResetEvent allDone = new ManualResetEvent(false);

        private System.Diagnostics.EventLog eventLog1;
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// The event source is created only if it does not exist yet, so that later starts reuse
        /// it; eventLog1 must already exist from InitializeComponent before Source and Log are set.
        /// </summary>
        public HPBroadcastServerWinService()
        {
            InitializeComponent();
            // This will write the entries to the application event log
            if (!System.Diagnostics.EventLog.SourceExists("HPSmartClientService"))
            {
                System.Diagnostics.EventLog.CreateEventSource("HPSmartClientService", "Application");
            }
            eventLog1.Source = "HPSmartClientService";
            eventLog1.Log = "Application";
        }

        // The main entry point for the process
        static void Main()
        {
            ServiceBase.Run(new HPBroadcastServerWinService());
        }

        protected string GetCorrectIP(IPAddress dstaddr)
        {
            string strFormattedAddress = "";
            NetworkInterface[] fNics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface fCurNic in fNics)
            {
                IPInterfaceProperties fCurIP = fCurNic.GetIPProperties();
                UnicastIPAddressInformationCollection fAddresses = fCurIP.UnicastAddresses;
                if (fAddresses.Count > 0)
                {
                    foreach (UnicastIPAddressInformation fAddressInfo in fAddresses)
                    {
                        if (fAddressInfo.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !IPAddress.IsLoopback(fAddressInfo.Address))
                        {
                            bool found = true;
                            byte[] localAddress = fAddressInfo.Address.GetAddressBytes();
                            byte[] mask = fAddressInfo.IPv4Mask.GetAddressBytes();
                            byte[] dstAddress = dstaddr.GetAddressBytes();
                            // Every one of the four octets is checked; one differing masked octet
                            // leaves found false, so only a full prefix match is accepted.
                            for (int i = 0; i < 4; i++)
                            {
                                if ((localAddress[i] & mask[i]) != (dstAddress[i] & mask[i]))
                                {
                                    found = false;
                                }
                            }
                            if (found)
                            {
                                strFormattedAddress = fAddressInfo.Address.ToString();
                                return strFormattedAddress;
                            }
                        }
                    }
                }
            }
            return strFormattedAddress;
        }

        /// <summary>
        /// Only the thread start happens here, so OnStart returns at once while the blocking
        /// receive loop runs on its own thread.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            eventLog1.WriteEntry("Starting service...");
            try
            {
                // Create the thread object.
                Thread listenerThread = new Thread(new ThreadStart(ListenerThread));
                // A background thread ends with the process, so a stopped service answers no more.
                listenerThread.IsBackground = true;
                listenerThread.Start();
            }
            catch (Exception e)
            {
                eventLog1.WriteEntry(e.ToString(), EventLogEntryType.Error);
            }

        }

        protected void ListenerThread()
        {
            IPEndPoint ep = null;
            UdpClient u = null;
            UdpClient us = null;
            string serverIP = null;
            string registryKey = null;
            string defaultBroadcastUrl = null;
            int serverPortNumber = -1;

            try
            {
                // serverIP is only the placeholder searched for inside the configured URL; nothing
                // binds to it.
                serverIP = "127.0.0.1";
                registryKey = "HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\services\\IXVEVO Broadcast Server\\";
                // For a missing value under an existing key, GetValue gives back the defaults ""
                // and -1, which the two checks below detect.
                defaultBroadcastUrl = (string)Microsoft.Win32.Registry.GetValue(registryKey, "ServerURL", "");
                serverPortNumber = (int)Microsoft.Win32.Registry.GetValue(registryKey, "Port", -1);
                // Missing settings are only logged; execution goes on and binds with whatever
                // values were read.
                if (defaultBroadcastUrl.Length == 0)
                {
                    eventLog1.WriteEntry("Update server URL has not been set, it should be set to a valid server URL.\nRegistryKey: " + registryKey + "ServerURL", EventLogEntryType.Error);
                }
                if (serverPortNumber == -1)
                {
                    eventLog1.WriteEntry("Broadcast port has not been set, it should be set to an open high level port and must match the client.\nRegistryKey: " + registryKey + "Port", EventLogEntryType.Error);
                }
                ep = new IPEndPoint(IPAddress.Any, serverPortNumber);
                u = new UdpClient(ep);
                eventLog1.WriteEntry("Waiting to receive datagrams...");
                while (true)
                {
                    // Receive blocks until a datagram arrives and overwrites ep with the sender's
                    // address and port.
                    Byte[] receivedBytes = u.Receive(ref ep);
                    string receivedMessage = Encoding.ASCII.GetString(receivedBytes);
                    string urlToSend = "";
                    // Datagrams without this prefix are dropped with no reply and no log entry.
                    if (receivedMessage.StartsWith("Client="))
                    {                        
                        eventLog1.WriteEntry("Received datagram: '" + receivedMessage + "' from " + ep.Address.ToString() + ":" + ep.Port);
                        // The reply goes to the sender's address but on the configured port, so
                        // clients must listen on that same port number.
                        us = new UdpClient(ep.Address.ToString(), serverPortNumber);
                        int index = defaultBroadcastUrl.IndexOf(serverIP);
                        if (index != -1)
                        {
                            // Server URL is set, we can use this service
                            string correctIPToUse = GetCorrectIP(ep.Address);
                            eventLog1.WriteEntry("Have got local IP: " + correctIPToUse + " to serve peer.");
                            if (!string.IsNullOrEmpty(correctIPToUse))
                            {
                                String startUrlToUse = defaultBroadcastUrl.Substring(0, index);
                                String endUrlToUse = defaultBroadcastUrl.Substring(index+serverIP.Length);
                                urlToSend = startUrlToUse + correctIPToUse + endUrlToUse;
                                eventLog1.WriteEntry("Response URL is: " + urlToSend);
                            }
                            else
                            {
                                eventLog1.WriteEntry("Could not find a correct adapter to communicate with " + ep.Address.ToString());
                            }
                        }
                        else
                        {
                            eventLog1.WriteEntry("ServerURL is \"" + defaultBroadcastUrl + "\", will not use local service.");
                        }
                        // A reply is sent in every case; when no rewrite happened, urlToSend stays
                        // empty and the client receives just "ServerURL=".
                        Byte[] sendBytes = Encoding.ASCII.GetBytes("ServerURL=" + urlToSend);
                        eventLog1.WriteEntry("Sending response: '" + "ServerURL=" + urlToSend + "' to " + ep.Address.ToString() + ":" + ep.Port);
                        us.Send(sendBytes, sendBytes.Length); // enviar usando la ip recibida y el puerto configurado.
                        us.Close();
                    }
                }
            }
            catch (Exception e)
            {
                eventLog1.WriteEntry(e.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                // The loop only ends with an exception: both clients are closed here.
                if (us != null) us.Close();
                if (u != null) u.Close();
            }

        }        

        /// <summary>
        /// Stopping only writes a log entry; the receive loop is not signalled.
        /// </summary>
        protected override void OnStop()
        {
            // The listener is a background thread: it ends with the process once the service stops.
            eventLog1.WriteEntry("Stopping service...");
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // 
            // HPBroadcastServerWinService
            // 
            this.CanPauseAndContinue = true;
            this.ServiceName = "HPBroadcastServerWinService";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }
        /// <summary>
        /// The designer components are disposed first, and the finally block makes sure the base
        /// class is disposed even if that throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)       
            {
                try
                {
                    if (components != null)
                                       components.Dispose();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
            {
                base.Dispose(disposing);
            }
        }



        #endregion
    }
}
