namespace torneTec.Veos.Components.VpuManager.Internal
{
    using torneTec.Veos.Common.Libraries.VeosCore;
    using torneTec.Veos.Common.Libraries.VeosTypes;
    using torneTec.Veos.Common.Libraries.WcfTypes;
    using torneTec.Veos.Components.SimulationModuleManager;
    using torneTec.Veos.Components.VpuManager.Messages;
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Provides the access to the VPU specific communication data cell where the software part stores messages. 
    /// </summary>
    internal class MessageServiceAccessor : AccessorBase
    {
        #region Fields
        /// <summary>
        /// Name of the variables that transports the value for the message id to be prepared for sending.
        /// </summary>
        private const string OsimMessageSymbolName = "Osim_Message";

        /// <summary>
        /// Name of the variables that transports the size of the buffer for the message String.
        /// </summary>
        private const string OsimMessageSizeSymbolName = "Osim_MessageSize";

        /// <summary>
        /// Name of the variable that transports the number of the module to be prepared for sending.
        /// </summary>
        private const string OsimModuleNumberSymbolName = "Osim_MessageArg1";

        /// <summary>
        /// Name of the variable that transports the number of the Service to be prepared for sending.
        /// </summary>
        private const string OsimServiceNumberSymbolName = "Osim_MessageArg2";

        /// <summary>
        /// Maps the module number read for a trace message (id 1) to the name used as the output
        /// file prefix; a number not listed here falls back to plain "Vpu".
        /// </summary>
        private readonly IDictionary<uint, string> moduleNames = new Dictionary<uint, string>()
        {
            { 0, "Vpu_Osim" },
            { 1, "Vpu_OS" },
            { 10, "Vpu_EcuM" },
            { 12, "Vpu_ComM" },
            { 15, "Vpu_Det" },
            { 20, "Vpu_NvM" },
            { 50, "Vpu_Com" },
            { 51, "Vpu_PduR" },
            { 54, "Vpu_Dem" },
            { 255, "Vpu_Xcp"}
        };

        private uint osimMessageAddress;
        private uint osimMessageSizeAddress;
        private uint osimMessageArg1Address;
        private uint osimMessageArg2Address;
        private Guid vpuId;
        private string vpuName;
        private bool logFileNotOpenedWarning;

        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets a value indicating whether an error message received from VPU.
        /// </summary>
        public bool ErrorFromVpu { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether an fatal error message received from VPU.
        /// </summary>
        public bool FatalErrorFromVpu { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Establishes a connection between a target and an extension component.
        /// </summary>
        /// <param name="simulationModule">The simulation module needed for communication with the target.</param>
        /// <param name="debugServiceEnabled">if true, debug service is enabled</param>
        /// <param name="vpuId">Guid of the VPU implemented by this accessor.</param>
        /// <param name="vpuName">Name of the VPU implemented by this accessor.</param>
        public void Connect(ISimulationModule simulationModule, bool debugServiceEnabled, Guid vpuId, string vpuName)
        {
            // forward connect
            this.Connect(simulationModule);

            // initialize
            this.vpuId = vpuId;
            this.vpuName = vpuName;

            // save the offline simulation symbol addresses
            this.osimMessageSizeAddress = simulationModule.SymbolTable.Symbols[OsimMessageSizeSymbolName].Address;
            this.osimMessageAddress = simulationModule.SymbolTable.Symbols[OsimMessageSymbolName].Address;
            this.osimMessageArg1Address = simulationModule.SymbolTable.Symbols[OsimModuleNumberSymbolName].Address;

            // Arg2 is only resolved when the debug service is enabled; otherwise its address stays
            // 0, yet trace callbacks (id 1) still read the service number from it.
            if (debugServiceEnabled)
            {
                this.osimMessageArg2Address = simulationModule.SymbolTable.Symbols[OsimServiceNumberSymbolName].Address;
            }

            // register and activate the message service callback which indicates that a message has to be sent via message service
            this.RegisterTargetCallback(unchecked((CallbackService)0xFF000000), this.MessageServiceCallback);
        }

        /// <summary>
        /// Disconnects from the communication target.
        /// </summary>
        public override void Disconnect()
        {
        }

        /// <summary>
        /// Prepare accessor before simulation is started.
        /// </summary>
        public void OnSimulationStarted()
        {
            // initialize error indicators
            this.ErrorFromVpu = false;
            this.FatalErrorFromVpu = false;
            this.logFileNotOpenedWarning = false;
        }

        /// <summary>
        /// Service callback for the message service.
        /// </summary>
        /// <param name="simulationModule">The target used for callback.</param>
        /// <param name="id">The identification of the callback.</param>
        private void MessageServiceCallback(ISimulationModule simulationModule, uint id)
        {
            // Stays empty for any id other than 0 or 1, and for id 1 when no log file is open,
            // because the message buffer is not read then.
            string message = string.Empty;

            // read message string if callback IDs 0 or 1
            if (id == 0 || (id == 1 && SimulatorOutput.IsLogFileOpen))
            {
                // read the number of expected bytes
                ushort size = BitConverter.ToUInt16(simulationModule.ReadTargetValue(this.osimMessageSizeAddress, BaseType.TYPE_UINT16), 0);

                // get the message
                for (uint i = 0; i < size; i++)
                {
                    // Reads one byte per call, so a buffer of size N costs up to N target reads;
                    // each byte becomes one char directly, e.g. 0x41 gives 'A', with no multi-byte
                    // decoding.
                    byte[] receivedByte = simulationModule.ReadTargetValue(this.osimMessageAddress + i, BaseType.TYPE_UINT8);
                    char receivedCharacter = (char)receivedByte[0];

                    if (receivedCharacter == 0)
                    {
                        break;
                    }
                    else if (receivedCharacter == '\n')
                    {
                        // Converts the target's bare LF line ends to the host line ending, e.g. CR
                        // LF on Windows.
                        message += Environment.NewLine;
                    }
                    else
                    {
                        message += receivedCharacter;
                    }
                }
            }

            // act according to ID
            if (id == 0)
            {
                // Arg1 carries the message severity for id 0 but the module number for id 1, so
                // the same address is read under both meanings.
                uint messageType = BitConverter.ToUInt16(simulationModule.ReadTargetValue(this.osimMessageArg1Address, BaseType.TYPE_UINT16), 0);

                // create appropriate message
                IOffSimRawMessage rawMessage;

                switch (messageType)
                {
                    case 0:
                        // info-message
                        rawMessage = new OsimMessageServiceInfo(new OffSimMessageParameter(this.vpuId, this.vpuName), message);
                        break;

                    case 1:
                        // warning-message
                        rawMessage = new OsimMessageServiceWarning(new OffSimMessageParameter(this.vpuId, this.vpuName), message);
                        break;

                    case 2:
                        // error-message
                        rawMessage = new OsimMessageServiceError(new OffSimMessageParameter(this.vpuId, this.vpuName), message);
                        // Flags stay set until OnSimulationStarted resets them, so one error
                        // anywhere in a run stays visible after later info messages.
                        this.ErrorFromVpu = true;
                        break;

                    // Any severity value above 2 counts as fatal, not only 3; it is reported with
                    // the same error message type as severity 2 but sets a different flag.
                    default:
                        // fatal error-message
                        rawMessage = new OsimMessageServiceError(new OffSimMessageParameter(this.vpuId, this.vpuName), message);
                        this.FatalErrorFromVpu = true;
                        break;
                }

                // submit message
                OffSimMessageForwarder.Submit(rawMessage, torneTec.Veos.Common.Libraries.VeosTypes.OffSimMessageType.FromSim);

                // Print message to output
                SimulatorOutput.WriteLine("Vpu_Osim", "VPU '" + this.vpuName + "' reported: " + message);
            }

            // Trace output goes only to the log file and is never forwarded as an info, warning or
            // error message.
            if (id == 1 && SimulatorOutput.IsLogFileOpen)
            {
                // get moduleNumber and serviceNumber
                uint moduleNumber = BitConverter.ToUInt16(simulationModule.ReadTargetValue(this.osimMessageArg1Address, BaseType.TYPE_UINT16), 0);
                int serviceNumber = BitConverter.ToInt16(simulationModule.ReadTargetValue(this.osimMessageArg2Address, BaseType.TYPE_SINT16), 0);

                // create appropriate file and component names
                string file = "Vpu";

                if (this.moduleNames.ContainsKey(moduleNumber))
                {
                    file = this.moduleNames[moduleNumber];
                }

                // Produces a component name such as "Vpu_Com,3", or "Vpu,-1" for an unlisted
                // module, since the service number is signed.
                file += "," + serviceNumber.ToString(CultureInfo.InvariantCulture);

                // Print message to output
                SimulatorOutput.WriteLine(file, message);
            }

            // Warns once per simulation run that trace output is being dropped;
            // OnSimulationStarted clears the flag so the next run warns again.
            if (id == 1 && !SimulatorOutput.IsLogFileOpen && !this.logFileNotOpenedWarning)
            {
                OffSimMessageForwarder.Submit(new LoggingNotEnabled(new OffSimMessageParameter(this.vpuId, this.vpuName)), torneTec.Veos.Common.Libraries.VeosTypes.OffSimMessageType.FromSim);
                this.logFileNotOpenedWarning = true;
            }

            // finish callback handling
            this.FinishCallback();
        }
        #endregion
    }
}
