using System;

using torneTec.Veos.Common.Libraries.VeosObjectModel;
using torneTec.Veos.Common.Libraries.VeosTypes;
using torneTec.Veos.Components.SimulationModuleManager;
using torneTec.Veos.Components.VpuManager.Exceptions;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    /// <summary>
    /// Gives access to the XCP buffers and performs the XCP communication
    /// </summary>
    internal class XcpAccessor : AccessorBase
    {
        #region Attributes

        /// <summary>
        /// Name of the XCP service 0 RX Counter symbol
        /// </summary>
        private const string XcpService0RxCounterSymbolName = "XcpService0RxCounter";

        /// <summary>
        /// Name of the XCP service 0 RX Data Length symbol
        /// </summary>
        private const string XcpService0RxDataLengthSymbolName = "XcpService0RxDataLength";

        /// <summary>
        /// Name of the XCP service 0 RX Buffer symbol
        /// </summary>
        private const string XcpService0RxBufferSymbolName = "XcpService0RxBuffer";

        /// <summary>
        /// Name of the XCP service 1 RX Counter symbol
        /// </summary>
        private const string XcpService1RxCounterSymbolName = "XcpService1RxCounter";

        /// <summary>
        /// Name of the XCP service 1 RX Data Length symbol
        /// </summary>
        private const string XcpService1RxDataLengthSymbolName = "XcpService1RxDataLength";

        /// <summary>
        /// Name of the XCP service 1 RX Buffer symbol
        /// </summary>
        private const string XcpService1RxBufferSymbolName = "XcpService1RxBuffer";

        /// <summary>
        /// Name of the XCP service TX Buffer symbol
        /// </summary>
        private const string XcpServiceTxBufferSymbolName = "XcpServiceTxBuffer";

        /// <summary>
        /// Name of the Xcp_BackgroundCycle() function
        /// </summary>
        private const string XcpBackgroundSymbolName = "Xcp_BackgroundCycle";

        /// <summary>
        /// The address of the RX Counter for every service
        /// </summary>
        private uint[] xcpServiceRxCounterAddress = new uint[2];

        /// <summary>
        /// The address of the RX Data Length for every service
        /// </summary>
        private uint[] xcpServiceRxDataLengthAddress = new uint[2];

        /// <summary>
        /// The address of the RX Buffer for every service
        /// </summary>
        private uint[] xcpServiceRxBufferAddress = new uint[2];

        /// <summary>
        /// The address of the TX Buffer
        /// </summary>
        private uint xcpServiceTxBufferAddress;

        /// <summary>
        /// The address of the XCP background cycle function
        /// </summary>
        private uint xcpBackgroundAddress;

        /// <summary>
        /// The XCP service which adresses all parameters of the internal process
        /// </summary>
        private IXcpServiceInstance internalXcpService;

        /// <summary>
        /// The XCP service which adresses all parameters of the external process
        /// </summary>
        private IXcpServiceInstance externalXcpService;

        /// <summary>
        /// The ethernet proxies for handling XCP comunication via TCP/IP.
        /// </summary>
        private XcpEthernetProxy[] xcpEthernetProxies = new XcpEthernetProxy[] { new XcpEthernetProxy(), new XcpEthernetProxy() };

        #endregion

        #region Implementation of AccessorBase

        /// <summary>
        /// Connects this accessor to a certain simulation module.
        /// </summary>
        /// <param name="simulationModule">The simulation module to connect to.</param>
        /// <param name="internalXcpService">The XCP service which adresses all parameters of the internal process.</param>
        /// <param name="externalXcpService">The XCP service which adresses all parameters of the external process.</param>
        public void Connect(ISimulationModule simulationModule, IXcpServiceInstance internalXcpService, IXcpServiceInstance externalXcpService)
        {
            base.Connect(simulationModule);

            this.internalXcpService = internalXcpService;
            this.externalXcpService = externalXcpService;

            this.xcpEthernetProxies[0].WriteDataToTarget = WriteDataToTarget;
            this.xcpEthernetProxies[1].WriteDataToTarget = WriteDataToTarget;

            // Index 0 belongs to the external XCP service and index 1 to the internal one. This
            // matches the proxy order in StartEthernetProxies and the index chosen in
            // WriteDataToTarget.
            this.xcpServiceRxCounterAddress[0] = simulationModule.SymbolTable.Symbols[XcpService0RxCounterSymbolName].Address;
            this.xcpServiceRxDataLengthAddress[0] = simulationModule.SymbolTable.Symbols[XcpService0RxDataLengthSymbolName].Address;
            this.xcpServiceRxBufferAddress[0] = simulationModule.SymbolTable.Symbols[XcpService0RxBufferSymbolName].Address;

            this.xcpServiceRxCounterAddress[1] = simulationModule.SymbolTable.Symbols[XcpService1RxCounterSymbolName].Address;
            this.xcpServiceRxDataLengthAddress[1] = simulationModule.SymbolTable.Symbols[XcpService1RxDataLengthSymbolName].Address;
            this.xcpServiceRxBufferAddress[1] = simulationModule.SymbolTable.Symbols[XcpService1RxBufferSymbolName].Address;

            xcpServiceTxBufferAddress = simulationModule.SymbolTable.Symbols[XcpServiceTxBufferSymbolName].Address;
            xcpBackgroundAddress = simulationModule.SymbolTable.Symbols[XcpBackgroundSymbolName].Address;

            // Responses from the target arrive through XcpTxCallback.
            this.RegisterTargetCallback(CallbackService.XcpOnCan, XcpTxCallback);
        }

        /// <summary>
        /// Releases all acquired resources.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();

            this.xcpServiceRxCounterAddress[0] = 0;
            this.xcpServiceRxDataLengthAddress[0] = 0;
            this.xcpServiceRxBufferAddress[0] = 0;
            this.xcpServiceRxCounterAddress[1] = 0;
            this.xcpServiceRxDataLengthAddress[1] = 0;
            this.xcpServiceRxBufferAddress[1] = 0;
            this.xcpServiceTxBufferAddress = 0;
            this.xcpBackgroundAddress = 0;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Starts XCP communication.
        /// </summary>
        public void StartEthernetProxies()
        {
            // Both services are needed. With only one, no proxy is started or stopped.
            if (internalXcpService != null && externalXcpService != null)
            {
                xcpEthernetProxies[0].Start(externalXcpService.TcpPort, (int)externalXcpService.TcpPacketSize);
                xcpEthernetProxies[1].Start(internalXcpService.TcpPort, (int)internalXcpService.TcpPacketSize);
            }
        }

        /// <summary>
        /// Stops XCP communication.
        /// </summary>
        public void StopEthernetProxies()
        {
            if (internalXcpService != null && externalXcpService != null)
            {
                xcpEthernetProxies[0].Stop();
                xcpEthernetProxies[1].Stop();
            }
        }

        #endregion

        #region Data forwarding

        /// <summary>
        /// Writes XCP data receiving via TCP/IP to the processor buffer.
        /// </summary>
        /// <param name="xcpPort">The TCP port of the XCP service sending the data.</param>
        /// <param name="data">The data received via TCP/IP.</param>
        private void WriteDataToTarget(ushort xcpPort, byte[] data)
        {
            // Any port other than the external service's maps to index 1.
            int xcpServiceIndex = xcpPort == externalXcpService.TcpPort ? 0 : 1;

            uint rxCounterAddress = xcpServiceRxCounterAddress[xcpServiceIndex];
            uint rxDataLengthAddress = xcpServiceRxDataLengthAddress[xcpServiceIndex];
            uint rxBufferAddress = xcpServiceRxBufferAddress[xcpServiceIndex];

            // The Max with 0 never changes the result. The clamp to 65535 affects only the UInt16
            // length field.
            ushort dataLength = (ushort)Math.Min(Math.Max(data.Length, 0), ushort.MaxValue);
            byte[] dataLengthBytes = BitConverter.GetBytes(dataLength);

            // Length and data are written before the counter is set to 1. The background cycle
            // then runs on a complete frame.
            SimulationModule.WriteTargetValue(rxDataLengthAddress, dataLengthBytes, BaseType.UInt16);
            SimulationModule.WriteTargetArray(rxBufferAddress, data, BaseType.UInt8, data.Length);

            SimulationModule.WriteTargetValue(rxCounterAddress, new byte[] { 1 }, BaseType.UInt8);

            try
            {
                SimulationModule.CallTargetFunction(xcpBackgroundAddress);
            }
            catch (Exception)
            {
                // A failing target call ends the simulation instead of raising the exception on
                // the proxy's receiver thread.
                VpuManagerComponent.VpuManager.InvokeSimulationTerminate();
            }
        }

        /// <summary>
        /// Reads XCP data from processor buffer
        /// </summary>
        /// <param name="serviceNumber">The number of the XCP service that transmitted the data.</param>
        /// <param name="length">The length of the data.</param>
        private void ReadDataFromTarget(uint serviceNumber, uint length)
        {
            // Both services share one TX buffer, and length bytes are read from its start.
            byte[] txXcpData = SimulationModule.ReadTargetArray(xcpServiceTxBufferAddress, BaseType.UInt8, (int)length);

            // serviceNumber indexes the proxy array directly, so only 0 and 1 have a proxy.
            xcpEthernetProxies[serviceNumber].SendDataToEthernet(txXcpData);
        }

        #endregion        

        #region Callback functions

        /// <summary>
        /// Callback that is called when an XCP response is sent
        /// </summary>
        /// <param name="simulationModule">The simulation module which calls the callback</param>
        /// <param name="id">The service number and the data length</param>
        private void XcpTxCallback(ISimulationModule simulationModule, uint id)
        {
            // The id packs the service number in bits 0–7 and the length in bits 8–23. 0x001401
            // gives service 1 and length 0x14 = 20.
            uint serviceNumber = id & 0xff;
            uint dataLength = (id & 0xffff00) >> 8;

            ReadDataFromTarget(serviceNumber, dataLength);

            // The callback is finished only after the response has been handed to the proxy.
            FinishCallback();
        }

        #endregion 
    }
}
