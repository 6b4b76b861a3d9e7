using System;
using System.Collections;
using System.Linq;
using torneTec.Veos.Common.Libraries.VeosCore;
using torneTec.Veos.Common.Libraries.VeosObjectModel;
using torneTec.Veos.Common.Libraries.VeosTypes;
using torneTec.Veos.Components.SimulationModuleManager;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    /// <summary>
    /// Accessor to the communication stack (ComStack) of a VPU.
    /// </summary>
    internal class ComStackAccessor : AccessorBase, IComStackAccessor
    {
        /// <summary>
        /// The type of a bus on the VPU, as defined in the VPU.
        /// </summary>
        private enum BusType : byte
        {
            /// <summary>
            /// A CAN bus.
            /// </summary>
            CAN = 0x00,

            /// <summary>
            /// An IDBus.
            /// </summary>
            IDBUS = 0x0F
        }

        /// <summary>
        /// Symbol address table containing target target memory addresses of symbols.
        /// </summary>
        private struct SymbolAddressTable
        {
            /// <summary>
            /// The address of a byte array symbol, used to write/read data.
            /// </summary>
            public uint Buffer;

            /// <summary>
            /// The address of a uint symbol, used to write/read a length value.
            /// </summary>
            public uint Length;

            /// <summary>
            /// The address of a uint symbol, used to write/read a type value.
            /// </summary>
            public uint Type;

            /// <summary>
            /// The address of a uint symbol, used to write/read a handle id value.
            /// </summary>
            public uint HandleId;
        }

        /// <summary>
        /// Address table of the Tx (ComStack sends) symbols.
        /// </summary>
        private SymbolAddressTable txAddresses;

        /// <summary>
        /// Address table of the Rx (ComStack receives) symbols.
        /// </summary>
        private SymbolAddressTable rxAddresses;

        /// <summary>
        /// Stores the address of the Osim_TxMessageJitter symbol from the target.
        /// </summary>
        private uint jitterAddress;

        /// <summary>
        /// Stores the address of the Osim_TxMessageDelay symbol from the target.
        /// </summary>
        private uint delayAddress;

        /// <summary>
        /// Stores the address of the Osim_TransferredMsgId symbol from the target.
        /// </summary>
        private uint confirmHandleIdAddress;

        /// <summary>
        /// Stores the address of the Osim_TransferredCtrlId symbol from the target, if it was read.
        /// </summary>
        private uint confirmCtrlIdAddress;

        /// <summary>
        /// Stores the address of the Osim_RxControllerId symbol from the target.
        /// </summary>
        private uint controllerIdAddress;

        /// <summary>
        /// The bus controllers.
        /// </summary>
        private IReadOnlyElementCollection<IBusController> controllers;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComStackAccessor"/> class.
        /// </summary>
        public ComStackAccessor()
        {
            // Defaults to on so that Connect resolves the jitter and delay symbols; turning it off
            // must happen before Connect, or those symbols stay unresolved.
            this.FailureInjectionEnabled = true;
        }

        /// <summary>
        /// Gets or sets a value indicating whether CAN failure injection is enabled or not.
        /// </summary>
        public bool FailureInjectionEnabled { get; set; }

        /// <summary>
        /// Connects this instance to the specified simulation module.
        /// </summary>
        /// <param name="simulationModule">The simulation module.</param>
        /// <param name="busControllers">The bus controllers.</param>
        public void Connect(ISimulationModule simulationModule, IReadOnlyElementCollection<IBusController> busControllers)
        {
            // The base connection must come first, because every symbol lookup below goes through
            // SimulationModule.
            base.Connect(simulationModule);

            this.controllers = busControllers;

            // Tx symbols are the ones the VPU fills when it sends; BusCallback reads them. Any
            // missing symbol makes the lookup fail and aborts Connect.
            this.txAddresses = new SymbolAddressTable
            {
                Buffer = this.SimulationModule.SymbolTable.Symbols["Osim_BusTxMessageBuffer"].Address,
                HandleId = this.SimulationModule.SymbolTable.Symbols["Osim_TxMessageId"].Address,
                Length = this.SimulationModule.SymbolTable.Symbols["Osim_TxMessageLength"].Address,
                Type = this.SimulationModule.SymbolTable.Symbols["Osim_TxMessageType"].Address
            };

            // Rx symbols are the ones this side fills before calling
            // Osim_IndicateIncomingBusMessage in SendBusMessage.
            this.rxAddresses = new SymbolAddressTable
            {
                Buffer = this.SimulationModule.SymbolTable.Symbols["Osim_BusRxMessageBuffer"].Address,
                HandleId = this.SimulationModule.SymbolTable.Symbols["Osim_RxMessageId"].Address,
                Length = this.SimulationModule.SymbolTable.Symbols["Osim_RxMessageLength"].Address,
                Type = this.SimulationModule.SymbolTable.Symbols["Osim_RxMessageType"].Address
            };

            this.confirmHandleIdAddress = this.SimulationModule.SymbolTable.Symbols["Osim_TransferredMsgId"].Address;
            this.controllerIdAddress = this.SimulationModule.SymbolTable.Symbols["Osim_RxControllerId"].Address;

            // Osim_TransferredCtrlId is resolved only when at least one controller is not
            // Ethernet. Otherwise confirmCtrlIdAddress stays 0, which matches ConfirmBusMessage
            // writing it only for non-Ethernet controllers.
            if (busControllers.Any(ctrl => ctrl.ControllerType != BusProtocolType.Ethernet))
            {
                this.confirmCtrlIdAddress = this.SimulationModule.SymbolTable.Symbols["Osim_TransferredCtrlId"].Address;
            }

            // When injection is off here, both addresses stay 0. BusCallback checks for 0, so
            // enabling injection later still reads nothing.
            if (this.FailureInjectionEnabled)
            {
                this.jitterAddress = this.SimulationModule.SymbolTable.Symbols["Osim_TxMessageJitter"].Address;
                this.delayAddress = this.SimulationModule.SymbolTable.Symbols["Osim_TxMessageDelay"].Address;
            }

            // Registered last so that no ComStack callback can arrive before all addresses are
            // set.
            this.RegisterTargetCallback((CallbackService)CallbackServices.ComStack, this.BusCallback);
        }

        /// <summary>
        /// Sends a message to the VPU.
        /// </summary>
        /// <param name="controller">The sender bus controller.</param>
        /// <param name="receiverBusMessage">The bus message to be sent to the VPU.</param>
        /// <param name="data">The message data.</param>
        public void SendBusMessage(IBusController controller, IBusMessage receiverBusMessage, byte[] data)
        {
            // A null argument drops the message silently instead of writing partial data to the
            // target.
            if (controller == null || receiverBusMessage == null || data == null)
            {
                return;
            }

            // All Rx fields must be written before the indicate call at the end, because the
            // target reads them when that function runs.
            this.SimulationModule.WriteTargetValue(this.controllerIdAddress, BitConverter.GetBytes(controller.ControllerId), BaseType.Unsigned16Bit);
            // The full data array is copied, and the same count is written as the length below, so
            // buffer and length always agree.
            this.SimulationModule.WriteTargetArray(this.rxAddresses.Buffer, data, BaseType.Unsigned8Bit, data.Length);
            this.SimulationModule.WriteTargetValue(this.rxAddresses.HandleId, BitConverter.GetBytes(receiverBusMessage.FrameIdentifier), BaseType.Unsigned32Bit);
            this.SimulationModule.WriteTargetValue(this.rxAddresses.Length, BitConverter.GetBytes(data.Length), BaseType.Unsigned32Bit);

            // Send type depending on stack type
            var type = receiverBusMessage.Owner.ProtocolType == BusProtocolType.Ethernet ? (byte)BusType.CAN : (byte)BusType.IDBUS;
            // The type is written as a single byte, although the type field is described as a uint
            // symbol.
            this.SimulationModule.WriteTargetValue(this.rxAddresses.Type, new byte[] { type }, BaseType.Unsigned8Bit);

            // Resolved on every call rather than cached in Connect.
            var indicateIncomingBusMessageAddress = this.SimulationModule.SymbolTable.Symbols["Osim_IndicateIncomingBusMessage"].Address;
            this.SimulationModule.CallTargetFunction(indicateIncomingBusMessageAddress);
        }

        /// <summary>
        /// Sends a confirmation that a received message was sent.
        /// </summary>
        /// <param name="controller">The sender bus controller.</param>
        /// <param name="senderBusMessage">The sender bus message.</param>
        public void ConfirmBusMessage(IBusController controller, IBusMessage senderBusMessage)
        {
            if (controller == null || senderBusMessage == null)
            {
                return;
            }

            // This mirrors Connect, where the controller id symbol exists only if a non-Ethernet
            // controller was configured.
            if (controller.ControllerType != BusProtocolType.Ethernet)
            {
                this.SimulationModule.WriteTargetValue(this.confirmCtrlIdAddress, BitConverter.GetBytes(controller.ControllerId), BaseType.Unsigned16Bit);
            }

            // First throws when no Tx entry of this controller carries the confirmed message.
            // Entries without a message to transmit are skipped.
            var transmittedMessage = controller.TxMessages.First(m => m.BusMessageToTransmit != null && m.BusMessageToTransmit.Id.Equals(senderBusMessage.Id));
            // The confirmation carries the PDU identifier written as 16 bits, not the frame
            // identifier.
            this.SimulationModule.WriteTargetValue(this.confirmHandleIdAddress, BitConverter.GetBytes(transmittedMessage.PduIdentifier), BaseType.Unsigned16Bit);

            // Send type depending on stack type
            var type = senderBusMessage.Owner.ProtocolType == BusProtocolType.Ethernet ? (byte)BusType.CAN : (byte)BusType.IDBUS;
            this.SimulationModule.WriteTargetValue(this.txAddresses.Type, new byte[] { type }, BaseType.Unsigned8Bit);

            // The Tx type and ids must be in place before this call, since the target reads them
            // during confirmation.
            var confirmMessageTransmitAddress = this.SimulationModule.SymbolTable.Symbols["Osim_ConfirmMessageTransmit"].Address;
            this.SimulationModule.CallTargetFunction(confirmMessageTransmitAddress);
        }

        /// <summary>
        /// Bus callback called when communication stack runs in VPU.
        /// </summary>
        /// <param name="simulationModule">Simulation module through which the callback was invoked.</param>
        /// <param name="controllerId">Id of the controller that sent the message.</param>
        private void BusCallback(ISimulationModule simulationModule, uint controllerId)
        {
            // The VPU has already filled the Tx symbols when this callback runs, so type, id and
            // length are read before the buffer.
            var protocolType = simulationModule.ReadTargetValue(this.txAddresses.Type, BaseType.Unsigned8Bit)[0];
            var messageId = BitConverter.ToUInt32(simulationModule.ReadTargetValue(this.txAddresses.HandleId, BaseType.Unsigned32Bit), 0);
            // The length decides how many bytes are read from the buffer.
            var messageLength = BitConverter.ToInt32(simulationModule.ReadTargetValue(this.txAddresses.Length, BaseType.Signed32Bit), 0);
            var message = this.SimulationModule.ReadTargetArray(this.txAddresses.Buffer, BaseType.Unsigned8Bit, messageLength);

            // A non-Ethernet controller matches on controller id alone. An Ethernet controller
            // matches only if the type byte equals BusType.CAN (0x00) as well. For example, type
            // 0x0F with an Ethernet controller gives false.
            var busController = this.controllers.FirstOrDefault(checkBusController => ((protocolType.Equals((byte)BusType.CAN) && checkBusController.ControllerType == BusProtocolType.Ethernet) ^ checkBusController.ControllerType != BusProtocolType.Ethernet) && checkBusController.ControllerId == controllerId);
            if (busController != null)
            {
                // Entries without a message to transmit are skipped, as in ConfirmBusMessage.
                var busMessage = busController.TxMessages.FirstOrDefault(checkBusMessage => checkBusMessage.BusMessageToTransmit != null && checkBusMessage.BusMessageToTransmit.FrameIdentifier == messageId);
                if (busMessage != null)
                {
                    uint jitter = 0U;
                    uint delay = 0U;
                    // Jitter and delay stay 0 unless injection is enabled and both symbols were
                    // resolved in Connect. Each is read as one byte, so the range is 0 to 255.
                    if (this.FailureInjectionEnabled && this.jitterAddress > 0U && this.delayAddress > 0U)
                    {
                        jitter = Convert.ToUInt32(simulationModule.ReadTargetValue(this.jitterAddress, BaseType.Unsigned8Bit)[0]);
                        delay = Convert.ToUInt32(simulationModule.ReadTargetValue(this.delayAddress, BaseType.Unsigned8Bit)[0]);
                    }

                    VpuManagerComponent.VpuManager.InvokeBusMessageReceived(busController, busMessage.BusMessageToTransmit, message, new Hashtable { { "jitter", jitter }, { "delay", delay } });
                }
            }

            // Runs on every path, including when no controller or message matched, so the target
            // is always released from the callback.
            this.FinishCallback();
        }
    }
}
