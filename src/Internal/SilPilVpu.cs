/*
 * Drives one simulated VPU through its life cycle on a simulation module. Download creates the
 * module, connects the accessors to it and pre-initializes the target. Start sets the local clock
 * to global time zero and initializes the target, and each Trigger exchanges port values, runs one
 * target step and returns the global time of the next event. Stop shuts the target down and
 * prepares it for another run, and Release tears everything down. The accessors, the stimulator
 * and the target address and array methods all work on the one simulationModule field, so Download
 * must run before Start, Trigger and those methods. Failures in the life-cycle methods are logged,
 * reported as off-sim messages and rethrown.
 */
using System;
using System.IO;
using torneTec.Veos.Common.Libraries.VeosObjectModel;
using torneTec.Veos.Common.Libraries.VeosCore;
using torneTec.Veos.Common.Libraries.VeosTypes;
using torneTec.Veos.Common.Libraries.WcfTypes;
using torneTec.Veos.Components.SimulationModuleManager;
using torneTec.Veos.Components.SimulationModuleManager.Exceptions;
using torneTec.Veos.Components.VpuManager.Exceptions;
using torneTec.Veos.Components.VpuManager.Messages;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    internal class SilPilVpu : ISilPilVpu
    {
        /// <summary>
        /// Shared by all instances. Each constructor increments it, so the first instance in the
        /// process gets id 1, the second gets 2, and so on.
        /// </summary>
        private static uint applicationIdCount;

        private ComStackAccessor comStackAccessor;
        private MessageServiceAccessor messageServiceAccessor;
        private OsimApiAccessor osimApiAccessor;
        private SabAccessor sabAccessor;
        private VpuAccessor vpuAccessor;
        private VpuPortsAccessor vpuPortsAccessor;
        private XcpAccessor xcpAccessor;
        private SmartFeatureManagersAccessor smartFeatureManagersAccessor;
        /// <summary>
        /// Cleared only when Trigger fails with a SimulationModuleExecutionException. Stop then
        /// makes no further target calls and reports a non-responding device instead.
        /// </summary>
        private bool responding;

        /// <summary>
        /// Set by CreateSimulationModule and disposed by Release or by the next
        /// CreateSimulationModule. It is null before the first Download and after Release.
        /// </summary>
        private ISimulationModule simulationModule;
        private IStimulator stimulator;

        /// <summary>
        /// Local clock of this VPU. Drift and Offset relate its local time to global time, and its
        /// tick time is the target's operating system cycle time.
        /// </summary>
        private ITimer vpuTimer;

        /// <summary>
        /// Used only to fill the serial port file, which is written only in RCP mode for ids from 1
        /// to 99.
        /// </summary>
        private uint serialComPortId;
        private uint baudRate;

        public SilPilVpu(IVpu vpu)
        {
            this.comStackAccessor = new ComStackAccessor();
            this.messageServiceAccessor = new MessageServiceAccessor();
            this.osimApiAccessor = new OsimApiAccessor();
            this.sabAccessor = new SabAccessor();
            this.vpuAccessor = new VpuAccessor();
            this.vpuPortsAccessor = new VpuPortsAccessor();
            this.xcpAccessor = new XcpAccessor();
            this.smartFeatureManagersAccessor = new SmartFeatureManagersAccessor();
            this.responding = true;

            this.VpuObjectModel = vpu;

            applicationIdCount++;
            this.ApplicationId = applicationIdCount;

            // Both values are read once here, so a later change to the configured port or baud
            // rate does not reach this instance.
            serialComPortId = Convert.ToUInt32(vpu.Configuration.ComPort);
            baudRate = (uint)VpuObjectModel.TargetSoftware.Configuration.CommandInterpreterSerialBaudRate;

            vpuTimer = new IntTimer();
            // The stimulator writes through WriteTargetArray, so it reaches whichever simulation
            // module is current when stimulation runs, not the module that existed at
            // construction.
            stimulator = new Stimulator(WriteTargetArray);

            vpuTimer.TickTime = vpu.TargetSoftware.OperatingSystemCycleTime;
        }

        #region ISilPilVpu Members

        public uint ApplicationId
        {
            get;
            private set;
        }

        public IVpu VpuObjectModel
        {
            get;
            private set;
        }

        public IComStackAccessor ComStackAccessor
        {
            get { return this.comStackAccessor; }
        }

        public IVpuPortsAccessor VpuPortsAccessor
        {
            get { return this.vpuPortsAccessor; }
        }

        public double Drift
        {
            get
            {
                return this.vpuTimer.Drift;
            }
            set
            {
                this.vpuTimer.Drift = value;
            }
        }

        public double Offset
        {
            get
            {
                return this.vpuTimer.Offset;
            }
            set
            {
                vpuTimer.Offset = value;
            }
        }

        /// <summary>
        /// Each Download builds a fresh module and disposes any earlier one. The accessors are
        /// connected before any vpuAccessor call, and the smart feature managers receive the
        /// address of the target's current simulation time, read from vpuAccessor.
        /// </summary>
        public void Download()
        {
            try
            {
                this.CreateSimulationModule();

                this.ConnectTargetAccessors();

                
                this.vpuAccessor.SetOsimTargetAddressBase();
                

                this.vpuAccessor.SetOsimApplicationId(this.ApplicationId);

                this.smartFeatureManagersAccessor.InitializeSmartFeatureManagers(this.ApplicationId, VpuObjectModel.TargetSoftware.OperatingSystemCycleTime, this.VpuObjectModel.VpuFileReferences.VariableDescriptions, this.vpuAccessor.OsimCurrentSimulationTimeAddress);

                this.vpuAccessor.CallOsimPreInitVpu();

                this.ActivateRasters();

                this.xcpAccessor.StartEthernetProxies();
            }
            
            catch (Exception exception)
            {
                DebugMessage("Download(): Exception occurred for VPU '{0}'.", this.VpuObjectModel.Name);
                DebugMessage(exception.ToString());
                // A partly created module stays in simulationModule after this failure, until
                // Release or the next Download disposes it.
                OffSimMessageForwarder.Submit(new VpuDownloadFailed(new OffSimMessageParameter(this.VpuObjectModel.Id, this.VpuObjectModel.Name)));
                throw;
            }
        }

        /// <summary>
        /// Starts the local clock at global time zero and hands that local time to the target
        /// before its init call. Then it starts the smart feature managers and the message service
        /// and pushes the current port values, so the first step sees them. It returns the global
        /// time of the first event.
        /// </summary>
        public double Start()
        {
            try
            {
                DebugMessage("Start(): Start of method for VPU '{0}'.", this.VpuObjectModel.Name);

                this.vpuTimer.InitWithGlobalTime(0);

                this.vpuAccessor.SetOsimCurrentSimulationTime(this.vpuTimer.LocalTime);

                this.vpuAccessor.CallOsimInitVpu();

                this.smartFeatureManagersAccessor.StartSmartFeatureManagers();

                this.messageServiceAccessor.OnSimulationStarted();

                this.vpuPortsAccessor.WritePortValuesToTarget();

                // The Reset call has a static receiver, so it acts on state shared by all
                // instances rather than on this VPU alone.
                VpuSimCommand.Reset();

                DebugMessage("Start(): End of method for VPU '{0}'.", this.VpuObjectModel.Name);

                return this.vpuTimer.NextEventAtGlobalTime;
            }
            catch (Exception exception)
            {
                DebugMessage("Start(): Exception occurred for VPU '{0}'.", this.VpuObjectModel.Name);
                DebugMessage(exception.ToString());
                OffSimMessageForwarder.Submit(new VpuPrepareToStartFailed(new OffSimMessageParameter(this.VpuObjectModel.Id, this.VpuObjectModel.Name)));
                throw;
            }
        }

        /// <summary>
        /// One simulation step. Inputs go to the target before the step and outputs are read after
        /// it. The timer advances only after the target's pending API requests have been processed.
        /// The return value is the global time at which the next step is due.
        /// </summary>
        public double Trigger()
        {
            try
            {
                this.vpuTimer.UpdateLocalTime();

                if (SimulatorOutput.IsLogFileOpen)
                {
                    DebugMessage("===== VPU '{0}' triggered at global time {1} s =====", this.VpuObjectModel.Name, this.vpuTimer.LocalTimeAsGlobalTime);
                }

                this.vpuPortsAccessor.WritePortValuesToTarget();

                // Stimuli are applied at the local time expressed as global time, after the
                // regular port values, so for the same variable a stimulus overwrites the port
                // value within this step.
                this.stimulator.StimulateVpu(this.vpuTimer.LocalTimeAsGlobalTime);

                this.vpuAccessor.SetOsimCurrentSimulationTime(this.vpuTimer.LocalTime);

                this.vpuAccessor.CallOsimTrigger();

                // This check runs before outputs are read. The VpuManagerException thrown here
                // lands in the general catch below, which sees the same flag and reports
                // FatalErrorFromVpu instead of VpuTriggerFailed.
                if (this.messageServiceAccessor.FatalErrorFromVpu)
                {
                    throw new VpuManagerException("VPU reported a fatal error - stopping simulation immediately!");
                }

                this.vpuPortsAccessor.ReadPortValuesFromTarget();

                // A shutdown requested by the target stops the timer, and the flag stays set, so
                // Stop skips the target shutdown call.
                if (this.sabAccessor.ShutdownFromVpu)
                {
                    this.sabAccessor.Shutdown(this.vpuTimer.LocalTimeAsGlobalTime);
                    this.vpuTimer.StopTimer();
                }

                // A target error stops the timer and is reported, but nothing is thrown, so this
                // Trigger still returns normally.
                if (this.messageServiceAccessor.ErrorFromVpu)
                {
                    OffSimMessageForwarder.Submit(new ErrorFromVpu(new OffSimMessageParameter(this.VpuObjectModel.Id, this.VpuObjectModel.Name)));
                    this.vpuTimer.StopTimer();
                }

                this.osimApiAccessor.ProcessVpuRequest();
                this.vpuTimer.StepToNextEvent();

                return this.vpuTimer.NextEventAtGlobalTime;
            }
            catch (SimulationModuleExecutionException exception)
            {
                DebugMessage("Trigger(): Exception occured for VPU '{0}'.", this.VpuObjectModel.Name);
                DebugMessage(exception.ToString());
                OffSimMessageForwarder.Submit(new VpuExecutionFailedMessage(new OffSimMessageParameter(this.VpuObjectModel.Id, this.VpuObjectModel.Name)));
                this.vpuTimer.StopTimer();
                this.responding = false;
                throw;
            }
            catch (Exception exception)
            {
                DebugMessage("Trigger(): Exception occurred for VPU '{0}'.", this.VpuObjectModel.Name);
                DebugMessage(exception.ToString());
                if (this.messageServiceAccessor != null && this.messageServiceAccessor.FatalErrorFromVpu)
                {
                    OffSimMessageForwarder.Submit(new FatalErrorFromVpu(new OffSimMessageParameter(this.VpuObjectModel.Id, this.VpuObjectModel.Name)));
                }
                else
                {
                    OffSimMessageForwarder.Submit(new VpuTriggerFailed(new OffSimMessageParameter(this.VpuObjectModel.Id, this.VpuObjectModel.Name), this.vpuTimer.LocalTimeAsGlobalTime));
                }
                throw;
            }
        }

        /// <summary>
        /// Stops the smart feature managers in every case. A non-responding target gets only a
        /// report. Otherwise the target is shut down unless it already shut itself down, then
        /// readied for another Start, and the port values are reset to their initial values.
        /// </summary>
        public void Stop()
        {
            try
            {
                DebugMessage("ShutDown(): Start of method for VPU '{0}'.", this.VpuObjectModel.Name);

                this.smartFeatureManagersAccessor.StopSmartFeatureManagers();

                if (!this.responding)
                {
                    OffSimMessageForwarder.Submit(new NonRespondingDeviceShutdownMessage(new OffSimMessageParameter(this.VpuObjectModel.Id, this.VpuObjectModel.Name)));
                    return;
                }

                if (!this.sabAccessor.ShutdownFromVpu)
                {
                    this.vpuAccessor.CallOsimShutdownVpu();
                }

                // With DsDaq or real-time testing, the loaded module is reused and only its
                // simulation frame is reinitialized. Otherwise the module is released and
                // downloaded again.
                if (VpuObjectModel.TargetSoftware.Configuration.SmartFeatureManagerConfiguration.HasDsDaq ||
                    VpuObjectModel.TargetSoftware.Configuration.SmartFeatureManagerConfiguration.HasRealTimeTesting)
                {
                    this.vpuAccessor.CallOsimInitSimulationFrame();
                }
                else
                {
                    this.Release();

                    this.Download();
                }

                this.vpuPortsAccessor.ResetInitialValues();

                DebugMessage("ShutDown(): End of method for VPU '{0}'.", this.VpuObjectModel.Name);
            }
            catch (Exception exception)
            {
                DebugMessage("ShutDown(): Exception occurred for VPU '{0}'.", this.VpuObjectModel.Name);
                DebugMessage(exception.ToString());
                OffSimMessageForwarder.Submit(new VpuShutdownFailed(new OffSimMessageParameter(this.VpuObjectModel.Id, this.VpuObjectModel.Name)));
                throw;
            }
        }

        /// <summary>
        /// Stops stimulation and the Ethernet proxies and deinitializes the smart feature managers
        /// even when no module exists. Calling it twice is harmless, because the module is disposed
        /// and set to null only once.
        /// </summary>
        public void Release()
        {
            this.stimulator.CompleteStimulation();
            this.xcpAccessor.StopEthernetProxies();
            this.smartFeatureManagersAccessor.DeInitializeSmartFeatureManagers(this.ApplicationId);
            if (this.simulationModule != null)
            {
                try
                {
                    // An execution failure during the target release is ignored. Any other
                    // exception still propagates, but the finally block disposes the module first
                    // either way.
                    try
                    {
                        this.vpuAccessor.CallOsimReleaseVpu();
                    }
                    catch (SimulationModuleExecutionException)
                    {
                    }
                }
                finally
                {
                    this.simulationModule.Dispose();
                    this.simulationModule = null;
                }
            }
        }

        /// <summary>
        /// Requires a module created by Download. An unknown symbol name throws
        /// VpuManagerException.
        /// </summary>
        public uint DetermineTargetAddress(string symbolName, IVariableDescriptor variable)
        {
            uint targetAddress;
            ISymbol symbol;
            if (this.simulationModule.SymbolTable.Symbols.TryGetValue(symbolName, out symbol))
            {
                targetAddress = symbol.Address;
            }
            else
            {
                throw new VpuManagerException(String.Format("Could not find symbol '{0}' in VPU with id '{1}'.", symbolName, this.VpuObjectModel.Id));
            }

            // Only a variable with a data type and a non-empty element path is passed to the
            // module, which derives the element address from the symbol's base address. In every
            // other case the symbol address itself is returned.
            if (variable != null && variable.DataType != null && !string.IsNullOrEmpty(variable.ElementPath))
            {
                targetAddress = this.simulationModule.DetermineTargetAddress(targetAddress, variable);
            }

            return targetAddress;
        }

        public byte[] ReadTargetArray(uint address, BaseType baseType, uint numberOfElements)
        {
            // The element count is cast from uint to int for the module call, and the same cast is
            // made in WriteTargetArray.
            return this.simulationModule.ReadTargetArray(address, baseType, (int)numberOfElements);
        }

        public void WriteTargetArray(uint address, byte[] values, BaseType baseType, uint numberOfElements)
        {
            this.simulationModule.WriteTargetArray(address, values, baseType, (int)numberOfElements);
        }

        public void SetStimulusVariable(IStimulusVariable stimulusVariable)
        {
            this.stimulator.SetStimulusVariable(stimulusVariable);
        }

        #endregion

        private static void DebugMessage(string message, params object[] arguments)
        {
            // The message goes through string.Format and is written to the simulator output under
            // the VpuManager name in debug mode.
            SimulatorOutput.WriteLine("VpuManager", string.Format(message, arguments), OutputMode.Debug);
        }

        /// <summary>
        /// Disposes any earlier module before creating a new one. The download, symbol table and
        /// serial port file paths are converted to short path names first.
        /// </summary>
        private void CreateSimulationModule()
        {
            if (this.simulationModule != null)
            {
                this.simulationModule.Dispose();
            }

            // Used when no serial port file is written. This is a relative file name.
            String tlSerPortPath = "TLSerPort.xml";
            if (this.VpuObjectModel.TargetSimulationModule.VpuMode == VpuMode.Rcp &&
                this.serialComPortId > 0 &&
                this.serialComPortId < 100)
            {
                tlSerPortPath = this.CreateTlSerPortFile();
            }

            this.simulationModule = VpuManagerComponent.SimulationModuleManager.CreateSimulationModule(this.VpuObjectModel.TargetSimulationModule.GetTsmConfiguration(),
                                                                                                  PathNameConverter.ToShortPathName(this.VpuObjectModel.VpuFileReferences.DownloadFile.Reference.FullName, true),
                                                                                                  PathNameConverter.ToShortPathName(this.VpuObjectModel.VpuFileReferences.SymbolTableFile.Reference.FullName, true),
                                                                                                  PathNameConverter.ToShortPathName(tlSerPortPath, true));
        }

        /// <summary>
        /// Writes the file to the temp folder under a name built from the VPU name, and overwrites
        /// any earlier file with that name. It returns the full path.
        /// </summary>
        private String CreateTlSerPortFile()
        {
            String tlSerPortPath = Path.Combine(Path.GetTempPath(), "TlSerPort_" + this.VpuObjectModel.Name + ".xml");

            FileStream serPortFile = new FileStream(tlSerPortPath, FileMode.Create, FileAccess.Write, FileShare.None);
            StreamWriter serPortWriter = new StreamWriter(serPortFile);

            serPortWriter.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>");
            serPortWriter.WriteLine("<UserTargetLinkCfgFile>");
            serPortWriter.WriteLine("  <SIMULATION>");
            // For example, port id 3 and baud rate 115200 produce COM3 here and b115200 on the
            // next line.
            serPortWriter.WriteLine("    <COMPORT>COM{0}</COMPORT>", this.serialComPortId);
            serPortWriter.WriteLine("    <BAUDRATE>b{0}</BAUDRATE>", this.baudRate);
            serPortWriter.WriteLine("  </SIMULATION>");
            serPortWriter.WriteLine("</UserTargetLinkCfgFile>");
            serPortWriter.Close();

            return tlSerPortPath;
        }

        /// <summary>
        /// The VPU, port and OSIM API accessors are always connected. The other accessors are
        /// connected only when the target software configuration or bus controllers call for them.
        /// </summary>
        private void ConnectTargetAccessors()
        {
            this.vpuAccessor.Connect(this.simulationModule);
            this.vpuPortsAccessor.Connect(this.simulationModule, this.VpuObjectModel.VpuPorts);
            this.osimApiAccessor.Connect(this.simulationModule);

            if (this.VpuObjectModel.TargetSoftware.Configuration.HasMessageService ||
                this.VpuObjectModel.TargetSoftware.Configuration.HasDebugService)
            {
                // The debug service flag is passed on, so the accessor is told whether the debug
                // service is present.
                this.messageServiceAccessor.Connect(this.simulationModule, this.VpuObjectModel.TargetSoftware.Configuration.HasDebugService, this.VpuObjectModel.Id, this.VpuObjectModel.Name);
            }

            if (this.VpuObjectModel.TargetSoftware.Configuration.HasXcp)
            {
                this.xcpAccessor.Connect(this.simulationModule, this.VpuObjectModel.TargetSoftware.InternalXcpService, this.VpuObjectModel.TargetSoftware.ExternalXcpService);
            }

            if (this.VpuObjectModel.BusControllers.Count > 0)
            {
                this.comStackAccessor.Connect(this.simulationModule, this.VpuObjectModel.BusControllers);
            }

            if (this.VpuObjectModel.TargetSoftware.Configuration.HasSimulatorAbstraction)
            {
                this.sabAccessor.Connect(this.simulationModule);
            }

            var smartFeatureManagerConfiguration = this.VpuObjectModel.TargetSoftware.Configuration.SmartFeatureManagerConfiguration;

            if (smartFeatureManagerConfiguration.HasDsDaq || smartFeatureManagerConfiguration.HasMotionService || smartFeatureManagerConfiguration.HasRealTimeTesting)
            {
                this.smartFeatureManagersAccessor.Connect(this.simulationModule, this.VpuObjectModel.TargetSoftware.Configuration.SmartFeatureManagerConfiguration);
            }
        }

        /// <summary>
        /// Fills the target's raster enabling array only for targets that have both an operating
        /// system and XCP and are not executable interfaces. It also needs at least one DAQ raster
        /// and the enabling symbol in the target.
        /// </summary>
        private void ActivateRasters()
        {
            if (VpuObjectModel.TargetSoftware.Configuration.HasOperatingSystem && 
                VpuObjectModel.TargetSoftware.Configuration.HasXcp &&
                VpuObjectModel.VpuKind != VpuKind.ExecutableInterface)
            {
                int rasterCount = VpuObjectModel.TargetSoftware.OperatingSystemDaqRasters.Count;

                // Activate rasters for XCP (DAQ runs).
                // NOTE: Just if there are raster-dependent variables at hand.
                //       This check ensures downward compatibility of the RTOS
                //       with old softwares.
                if (rasterCount > 0 && this.simulationModule.SymbolTable.Symbols.ContainsKey("Osim_XcpEnablingVariables"))
                {
                    // Get address of XCP raster array of RTOS
                    uint address = this.simulationModule.SymbolTable.Symbols["Osim_XcpEnablingVariables"].Address;

                    // Assemble & fill XCP raster array.
                    byte[] values = new byte[rasterCount];
                    byte value;
                    foreach (IOperatingSystemDaqRaster raster in VpuObjectModel.TargetSoftware.OperatingSystemDaqRasters)
                    {
                        // The raster named IDLE_LOOP gets 0xFF. Every other raster gets its index
                        // minus one, so a raster with RasterIndex 3 stores 2 at values[3].
                        if (raster.Name.Equals("IDLE_LOOP"))
                            value = 0xFF;
                        else
                            value = (byte)(raster.RasterIndex - 1);

                        values[raster.RasterIndex] = value;
                    }

                    // Write XCP raster array to target.
                    this.simulationModule.WriteTargetArray(address, values, BaseType.UInt8, rasterCount);
                }
            }
        }
    }
}
