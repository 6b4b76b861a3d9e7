/*
 * Mirrors the target's VPU port buffer as a byte array of doubles, with one 8-byte slot per scalar
 * port and per vector element, each at its access index. Connect sizes Values and a backup copy
 * and fills both from the ports' initial values. It then builds the byte ranges used for
 * transfers: one range per port, sorted by offset, neighbouring same-direction ranges merged,
 * converted from slots to bytes, and split into a read list and a write list.
 * ReadPortValuesFromTarget and WritePortValuesToTarget move each range between the target and
 * Values at the same offset. ResetInitialValues restores Values from the backup.
 */
using System;
using System.Collections.Generic;

using torneTec.Veos.Common.Libraries.VeosObjectModel;
using torneTec.Veos.Components.SimulationModuleManager;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    internal class VpuPortsAccessor : AccessorBase, IVpuPortsAccessor
    {
        #region Attributes

        /// <summary>
        /// Name of the Osim_VpuPorts symbol
        /// </summary>
        private const string OsimVpuPortsSymbolName = "Osim_VpuPorts";

        /// <summary>
        /// Size of one port in byte
        /// </summary>
        private const int SizeOfPort = sizeof(double);

        /// <summary>
        /// The address of the VPU port buffer
        /// </summary>
        private uint osimVpuPortsAddress;

        /// <summary>
        /// A backup of <see cref="Values"/> containing the initial values read for all ports.
        /// </summary>
        private byte[] vpuPortInitialValues;

        #endregion

        #region Properties

        /// <summary>
        /// Byte offset in this array equals access index times 8, matching the target buffer. It
        /// stays null until a Connect call with at least one port.
        /// </summary>
        public byte[] Values { get; set; }

        #endregion

        #region Implementation of AccessorBase

        /// <summary>
        /// Connects this accessor to a certain simulation module.
        /// </summary>
        /// <param name="simulationModule">The simulation module to connect to.</param>
        /// <param name="vpuPorts">The VPU ports.</param>
        public void Connect(ISimulationModule simulationModule, IReadOnlyElementCollection<IVpuPortBase> vpuPorts)
        {
            // The base connection is made before the empty check, so with no ports the accessor is
            // connected while the buffers and helper lists are left as they were.
            base.Connect(simulationModule);

            if (vpuPorts.Count == 0)
            {
                return;
            }

            osimVpuPortsAddress = simulationModule.SymbolTable.Symbols[OsimVpuPortsSymbolName].Address;

            // Counts slots: a scalar adds 1 and a vector adds its ArraySize. For example, two
            // scalars and one vector of 3 give 5 slots, which is 40 bytes. Other port kinds add
            // nothing. The buffers hold slots 0 to count−1, so access indices are expected to fall
            // in that range.
            int numberOfPorts = 0;

            foreach (var vpuPort in vpuPorts)
            {
                if (vpuPort is IScalarVpuPort)
                {
                    numberOfPorts++;
                }
                else if (vpuPort is IVectorialVpuPort)
                {
                    var vectorialVpuPort = (IVectorialVpuPort)vpuPort;
                    var arraySize = (int)vectorialVpuPort.ArraySize;

                    numberOfPorts += arraySize;
                }
            }

            Values = new byte[SizeOfPort * numberOfPorts];
            this.vpuPortInitialValues = new byte[SizeOfPort * numberOfPorts];

            foreach (var vpuPort in vpuPorts)
            {
                if (vpuPort is IScalarVpuPort)
                {
                    var scalarVpuPort = vpuPort as IScalarVpuPort;
                    var initialValue = System.BitConverter.GetBytes(scalarVpuPort.Element.InitialValue);
                    // A scalar's initial value lands at its access index times 8; AccessIndex 3
                    // fills bytes 24 to 31 of both the live buffer and the backup.
                    var targetArrayIndex = scalarVpuPort.AccessIndex * SizeOfPort;

                    System.Array.Copy(initialValue, 0, Values, targetArrayIndex, SizeOfPort);
                    System.Array.Copy(initialValue, 0, this.vpuPortInitialValues, targetArrayIndex, SizeOfPort);
                }
                else if (vpuPort is IVectorialVpuPort)
                {
                    var vectorialVpuPort = vpuPort as IVectorialVpuPort;

                    for (uint i = 0; i < vectorialVpuPort.ArraySize; ++i)
                    {
                        var initialValue = System.BitConverter.GetBytes(vectorialVpuPort.Elements[i].InitialValue);
                        // Vector elements take consecutive slots from the port's access index:
                        // with AccessIndex 4, element 2 starts at byte (4 + 2) × 8 = 48.
                        var targetArrayIndex = (vectorialVpuPort.AccessIndex + i) * SizeOfPort;

                        System.Array.Copy(initialValue, 0, Values, targetArrayIndex, SizeOfPort);
                        System.Array.Copy(initialValue, 0, this.vpuPortInitialValues, targetArrayIndex, SizeOfPort);

                    }
                }
            }

            // The transfer ranges are built last, after the buffers exist, and they replace any
            // lists from an earlier Connect.
            this.CreateVpuPortAccessorHelpers(vpuPorts);
        }

        public override void Disconnect()
        {
            // Only the buffer address is cleared. Values, the backup and both helper lists are
            // kept as they are.
            this.osimVpuPortsAddress = 0;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Reads all parameters of the VPU.
        /// </summary>
        public void ReadPortValuesFromTarget()
        {
            foreach (var helper in readVpuPortAccessorHelpers)
            {
                // Each output range is read from the buffer address plus its byte offset into
                // Values at that same offset, so the local array keeps the target's layout.
                SimulationModule.ReadByteArray(osimVpuPortsAddress + helper.Offset, Values, (int)helper.Offset, helper.Length);
            }
        }

        /// <summary>
        /// Writes all parameters of the VPU.
        /// </summary>
        public void WritePortValuesToTarget()
        {
            foreach (var helper in writeVpuPortAccessorHelpers)
            {
                // Each non-output range is written from Values at its offset to the same offset in
                // the target buffer.
                SimulationModule.WriteByteArray(osimVpuPortsAddress + helper.Offset, Values, (int)helper.Offset, helper.Length);
            }
        }

        /// <summary>
        /// Resets port value to default values.
        /// @counterpart XIL_CosimResetPortValues
        /// </summary>
        public void ResetInitialValues()
        {
            // Does nothing until Connect has allocated both arrays, which are always created with
            // the same length.
            if (this.Values != null && this.vpuPortInitialValues != null)
            {
                for (int i = 0; i < this.Values.Length; i++)
                {
                    this.Values[i] = this.vpuPortInitialValues[i];
                }
            }
        }

        #endregion

        #region Helper methods

        private void CreateVpuPortAccessorHelpers(IEnumerable<IVpuPortBase> vpuPorts)
        {
            // The order of steps matters. Sorting must come before merging, because merging only
            // joins neighbours. Merging works in slot units, and FixSizes then converts the result
            // to bytes.
            IList<VpuPortAccessorHelper> helpers = CreateSimpleVpuPortAccessorHelpers(vpuPorts);
            helpers = CreateSortedVpuPortAccessorHelpers(helpers);
            helpers = MergeVpuPortAccessorHelpers(helpers);
            helpers = FixSizes(helpers);
            SeparateVpuPortAccessorHelpers(helpers);
        }

        private IList<VpuPortAccessorHelper> CreateSimpleVpuPortAccessorHelpers(IEnumerable<IVpuPortBase> vpuPorts)
        {
            IList<VpuPortAccessorHelper> helpers = new List<VpuPortAccessorHelper>();

            foreach (var vpuPort in vpuPorts)
            {
                if (vpuPort is IScalarVpuPort)
                {
                    // A scalar port becomes one slot at its access index; a vector below spans
                    // ArraySize slots from its access index.
                    helpers.Add(new VpuPortAccessorHelper
                    {
                        Direction = vpuPort.Direction,
                        Length = 1,
                        Offset = vpuPort.AccessIndex
                    });
                }
                else if (vpuPort is IVectorialVpuPort)
                {
                    var arraySize = (int) ((IVectorialVpuPort) vpuPort).ArraySize;
                    helpers.Add(new VpuPortAccessorHelper
                                {
                                    Direction = vpuPort.Direction,
                                    Length = arraySize,
                                    Offset = vpuPort.AccessIndex
                                });
                }
            }

            return helpers;
        }

        /// <summary>
        /// Sorts in place by Offset through CompareTo. The cast works because
        /// CreateSimpleVpuPortAccessorHelpers always returns a List.
        /// </summary>
        private IList<VpuPortAccessorHelper> CreateSortedVpuPortAccessorHelpers(IList<VpuPortAccessorHelper> vpuPortAccessorHelpers)
        {
            ((List<VpuPortAccessorHelper>)vpuPortAccessorHelpers).Sort();
            return vpuPortAccessorHelpers;
        }

        private IList<VpuPortAccessorHelper> MergeVpuPortAccessorHelpers(IList<VpuPortAccessorHelper> vpuPortAccessorHelpers)
        {
            IList<VpuPortAccessorHelper> mergedHelpers = new List<VpuPortAccessorHelper>();

            // The first range opens the current run. Connect's early return for an empty port
            // collection means at least one port was passed in.
            VpuPortAccessorHelper current = vpuPortAccessorHelpers[0];

            var direction = current.Direction;
            var offset = vpuPortAccessorHelpers[0].Offset;
            var length = vpuPortAccessorHelpers[0].Length;

            for(int i = 1; i < vpuPortAccessorHelpers.Count; ++i)
            {
                VpuPortAccessorHelper nextHelper = vpuPortAccessorHelpers[i];

                // A range with the same direction extends the current run by its length. Example
                // in slots: {0,1,in}, {1,3,in} and {4,1,out} become {0,4,in} and {4,1,out}.
                if (nextHelper.Direction == direction)
                {
                    length += nextHelper.Length;
                }
                else
                {
                    mergedHelpers.Add(new VpuPortAccessorHelper
                    {
                        Direction = direction,
                        Length = length,
                        Offset = offset
                    });

                    // A change of direction closes the current run and starts a new one at the
                    // next range's offset.
                    direction = nextHelper.Direction;
                    offset = nextHelper.Offset;
                    length = nextHelper.Length;
                }
            }

            // The last run is added after the loop, because inside the loop a run is only added
            // when the direction changes.
            mergedHelpers.Add(new VpuPortAccessorHelper
            {
                Direction = direction,
                Length = length,
                Offset = offset
            });

            return mergedHelpers;
        }

        private IList<VpuPortAccessorHelper> FixSizes(IList<VpuPortAccessorHelper> vpuPortAccessorHelpers)
        {
            IList<VpuPortAccessorHelper> fixedSizesHelpers = new List<VpuPortAccessorHelper>();

            foreach (var helper in vpuPortAccessorHelpers)
            {
                // Converts slot units to bytes: a range {offset 4, length 1} becomes offset 32 and
                // length 8.
                fixedSizesHelpers.Add(new VpuPortAccessorHelper
                {
                    Direction = helper.Direction,
                    Length = helper.Length * SizeOfPort,
                    Offset = helper.Offset * SizeOfPort
                });
            }

            return fixedSizesHelpers;
        }

        private void SeparateVpuPortAccessorHelpers(IEnumerable<VpuPortAccessorHelper> vpuPortAccessorHelpers)
        {
            // Clearing first means a repeated Connect does not keep ranges from an earlier port
            // set.
            readVpuPortAccessorHelpers.Clear();
            writeVpuPortAccessorHelpers.Clear();

            foreach (var vpuPortAccessorHelper in vpuPortAccessorHelpers)
            {
                // Output-from-simulation ranges go to the read list. Every other direction goes to
                // the write list.
                if (vpuPortAccessorHelper.Direction == VpuPortDirection.OutputFromSimulation)
                {
                    readVpuPortAccessorHelpers.Add(vpuPortAccessorHelper);
                }
                else
                {
                    writeVpuPortAccessorHelpers.Add(vpuPortAccessorHelper);
                }                
            }
        }

        #endregion        

        #region Attributes        

        /// <summary>
        /// List of <see cref="VpuPortAccessorHelper"/> for the ports read from the target,
        /// needed to provide better performance. 
        /// 
        /// Neighbouring entries of the same direction, sorted by access index,
        /// are merged into a single entry.
        /// </summary>
        private IList<VpuPortAccessorHelper> readVpuPortAccessorHelpers = new List<VpuPortAccessorHelper>();

        /// <summary>
        /// List of <see cref="VpuPortAccessorHelper"/> for the ports written to the target,
        /// needed to provide better performance. 
        /// 
        /// Neighbouring entries of the same direction, sorted by access index,
        /// are merged into a single entry.
        /// </summary>
        private IList<VpuPortAccessorHelper> writeVpuPortAccessorHelpers = new List<VpuPortAccessorHelper>();        

        /// <summary>
        /// Encapsulates the total size and direction of several vpu ports in the process buffer.
        /// </summary>
        private struct VpuPortAccessorHelper : IComparable<VpuPortAccessorHelper>
        {
            #region Properties

            /// <summary>
            /// The direction of the ports
            /// </summary>
            public VpuPortDirection Direction { get; set; }

            /// <summary>
            /// The offset where the VPU Port entry starts in the process buffer.
            /// </summary>
            public uint Offset { get; set; }

            /// <summary>
            /// The size of the VPU Port entry.
            /// </summary>
            public int Length { get; set; }
            #endregion

            #region Implementation of IComparable

            /// <summary>
            /// Orders by Offset only; two ranges at the same offset compare equal whatever their
            /// direction or length.
            /// </summary>
            public int CompareTo(VpuPortAccessorHelper other)
            {
                if (Offset < other.Offset)
                {
                    return -1;
                }
                if (Offset > other.Offset)
                {
                    return 1;
                }
                return 0;
            }

            #endregion            

            public override string ToString()
            {                
                // Formats as offset, colon, length, then direction, for example "32:8" followed by
                // the direction name.
                return string.Format("{0}:{1} {2}", Offset, Length, Direction);
            }
        }
        #endregion        
    }
}
