using System;
using System.Threading;

using torneTec.Veos.Common.Libraries.VeosCore;
using torneTec.Veos.Common.Libraries.VeosTypes;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    /// <summary>
    /// Provides methods for XCP communication via TCP/IP. The data transported via TCP has to be already prepared for XCP on TCP, for example to include a length field for TCP transport.
    /// </summary>
    internal class XcpEthernetProxy : IXcpEthernetProxy
    {
        /// <summary>
        /// XCP on TCP transport layer overhead (length, counter)
        /// </summary>
        private const int XcpHeader = 4;
        
        /// <summary>
        /// The TCP port the XCP transport should use
        /// </summary>
        private ushort xcpPort;

        /// <summary>
        /// The size of a XCP on TCP transport layer packet
        /// </summary>
        private int packetSize;

        /// <summary>
        /// The socket listener for XCP communication
        /// </summary>
        private SocketListenerSync socketListener;

        /// <summary>
        /// The task that aggregates data and sends it to the target
        /// </summary>
        private volatile Thread receiverTask;

        /// <summary>
        /// Set to true when ethernet proxy to be stopped.
        /// </summary>
        private volatile bool stopTasks;

        #region Construction

        /// <summary>
        /// Constructor.
        /// </summary>
        public XcpEthernetProxy()
        {
            this.socketListener = new SocketListenerSync();
        }

        #endregion Construction

        #region Public Methods

        /// <summary>
        /// An action that needs to be defined to write the ethernet data to the target.
        /// </summary>
        public Action<ushort, byte[]> WriteDataToTarget { get; set; }

        /// <summary>
        /// Starts the ethernet proxy.
        /// </summary>
        /// <param name="xcpPort">The XCP port the service should use.</param>
        /// <param name="xcpPacketSize">The XCP packt size of the XCP service.</param>
        public void Start(ushort xcpPort, int xcpPacketSize)
        {
            this.xcpPort = xcpPort;
            // The packet size includes the 4-byte XCP on TCP header, so 252 becomes 256.
            this.packetSize = xcpPacketSize + XcpHeader;

            // Checked before the socket is opened, so a missing callback leaves no listener
            // behind.
            if (this.WriteDataToTarget == null)
            {
                throw new torneTec.Veos.Components.VpuManager.Exceptions.VpuManagerException("Callbacks for ethernet proxy are not set.");
            }

            this.socketListener.InitSocketService(this.xcpPort, this.packetSize);

            this.stopTasks = false;
            receiverTask = new Thread(DoReceiverWork);
            receiverTask.Start();
        }

        /// <summary>
        /// Stops the ethernet proxy.
        /// </summary>
        public void Stop()
        {
            // The flag is set before the socket closes so that the worker leaves its loop at the
            // next check instead of accepting again.
            this.stopTasks = true;

            this.socketListener.CloseSocketService();
            // Waits until the worker clears receiverTask. It returns at once if the proxy was
            // never started.
            while (this.receiverTask != null)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Sends the data coming from the XCP transport over TCP layer to XCP clients via TCP.
        /// </summary>
        /// <param name="data">The data coming from the XCP transport layer via TCP</param>
        public void SendDataToEthernet(byte[] data)
        {
            this.socketListener.SendData(data);
        }
        #endregion Public Methods
        
        #region Private Methods

        /// <summary>
        /// Thread worker method to get the data from the XCP clients.
        /// </summary>
        private void DoReceiverWork()
        {
            bool receiveData = true;
            byte[] value = null;

            // While no client is connected, it accepts one. Otherwise it alternates between
            // receiving and forwarding, and a null receive just retries.
            while (!this.stopTasks)
            {
                if (!this.socketListener.IsActive)
                {
                    this.socketListener.AcceptClient();
                }
                else if (receiveData)
                {
                    value = this.socketListener.ReceiveData();
                    receiveData = value == null;
                }
                else
                {
                    // Sends data from Ethernet to Target
                    this.WriteDataToTarget(this.xcpPort, value);
                    receiveData = true;
                }
            } 

            // Clearing this tells Stop that the worker has finished.
            receiverTask = null;
        }
        #endregion Private Methods               
    }
}
