/*
 * Copies port values between VPUs after each step, using a copy list built once from the
 * configured port connections. Initialize expands each connection into one entry per source
 * element and destination, merges neighbouring entries into longer runs, and then scales every
 * index and count by sizeof(double). CopyConnectedPorts then replays the list as array copies
 * between the accessors' Values arrays. The list is static and shared, so a new Initialize
 * replaces the copies for all VPUs.
 */
using System;
using System.Collections.Generic;

using torneTec.Veos.Common.Libraries.VeosObjectModel;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    internal static class VpuPortCopier
    {
        /// <summary>
        /// Replaced only as a whole by Initialize. Until then, CopyConnectedPorts keeps using the
        /// previous list.
        /// </summary>
        private static IList<VpuPortCopyInformation> connections = new List<VpuPortCopyInformation>();

        /// <summary>
        /// The list is built in a local variable and assigned last, so if any step throws, the
        /// earlier list stays in use.
        /// </summary>
        public static void Initialize(IEnumerable<IVpuPortConnection> vpuPortConnections, IVpuList vpus)
        {
            IList<VpuPortCopyInformation> futureConnections = GetScalarConnectionList(vpuPortConnections, vpus);
            futureConnections = MergeConnections(futureConnections);
            futureConnections = FixSizes(futureConnections);

            connections = futureConnections;
        }

        /// <summary>
        /// Each entry is one array copy. The indices and counts are already scaled by FixSizes.
        /// </summary>
        public static void CopyConnectedPorts()
        {
            foreach (VpuPortCopyInformation connection in connections)
            {
                Array.Copy(connection.SourceAccessor.Values, connection.SourceIndex, connection.TargetAccessor.Values, connection.TargetIndex, connection.ElementCount);
            }
        }

        /// <summary>
        /// Produces one entry per destination, each with a count of 1, so a source element
        /// connected to three destinations yields three entries.
        /// </summary>
        private static IList<VpuPortCopyInformation> GetScalarConnectionList(IEnumerable<IVpuPortConnection> vpuPortConnections, IVpuList vpus)
        {
            List<VpuPortCopyInformation> result = new List<VpuPortCopyInformation>();

            foreach (IVpuPortConnection vpuPortConnection in vpuPortConnections)
            {
                foreach (IVpuPortElementConnection vpuPortElementConnection in vpuPortConnection.SourceElements)
                {
                    IVpuPortDataElement source = vpuPortElementConnection.Source;
                    IVpuPortBase sourcePortBase = source.Owner;
                    IVpu sourceVpu = sourcePortBase.Owner;
                    IVpuPortsAccessor sourceVpuPortsAccessor = vpus[sourceVpu.Id].VpuPortsAccessor;
                    // The flat index is the port's access index plus the element's index, so
                    // access index 10 and element 2 give 12.
                    int sourceIndex = (int)(sourcePortBase.AccessIndex + source.ElementIndex);

                    foreach (IVpuPortDataElement destination in vpuPortElementConnection.Destinations)
                    {
                        IVpuPortBase destinationPortBase = destination.Owner;
                        IVpu destinationVpu = destinationPortBase.Owner;
                        IVpuPortsAccessor targetVpuPortsAccessor = vpus[destinationVpu.Id].VpuPortsAccessor;
                        int targetIndex = (int)(destinationPortBase.AccessIndex + destination.ElementIndex);

                        VpuPortCopyInformation vpuPortCopyInformation = new VpuPortCopyInformation
                        {
                            SourceIndex = sourceIndex,
                            SourceAccessor = sourceVpuPortsAccessor,
                            TargetIndex = targetIndex,
                            TargetAccessor = targetVpuPortsAccessor,
                            ElementCount = 1
                        };

                        result.Add(vpuPortCopyInformation);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Joins only entries that follow each other in input order. For example, with the same
        /// accessors, 4→10, 5→11 and 6→12 become one entry 4→10 with a count of 3.
        /// </summary>
        private static IList<VpuPortCopyInformation> MergeConnections(IEnumerable<VpuPortCopyInformation> connections)
        {
            List<VpuPortCopyInformation> result = new List<VpuPortCopyInformation>();

            IVpuPortsAccessor sourceAccessor = null;
            IVpuPortsAccessor targetAccessor = null;
            int sourceIndex = -1;
            int targetIndex = -1;
            int elementCount = 1;

            // An entry extends the run when it uses the same accessors and both of its indices
            // equal the run start plus the current count.
            foreach (VpuPortCopyInformation connection in connections)
            {
                // These are the sources...
                if (sourceAccessor == null && targetAccessor == null) // First step!
                {
                    sourceAccessor = connection.SourceAccessor;
                    targetAccessor = connection.TargetAccessor;
                    sourceIndex = connection.SourceIndex;
                    targetIndex = connection.TargetIndex;
                    elementCount = 1;
                }
                else if (sourceAccessor == connection.SourceAccessor &&
                         targetAccessor == connection.TargetAccessor &&
                         sourceIndex == connection.SourceIndex - elementCount &&
                         targetIndex == connection.TargetIndex - elementCount)
                {
                    // Copy connection indices fit!
                    elementCount++;
                }
                else
                {
                    // A break in the run saves the finished run, and the current entry starts a
                    // new run.
                    VpuPortCopyInformation connectToCopy = new VpuPortCopyInformation
                    {
                        SourceAccessor = sourceAccessor,
                        TargetAccessor = targetAccessor,
                        SourceIndex = sourceIndex,
                        TargetIndex = targetIndex,
                        ElementCount = elementCount
                    };
                    result.Add(connectToCopy);

                    // These are the sources...
                    sourceAccessor = connection.SourceAccessor;
                    targetAccessor = connection.TargetAccessor;
                    sourceIndex = connection.SourceIndex;
                    targetIndex = connection.TargetIndex;
                    elementCount = 1;
                }
            }

            // Saves the last run. Empty input leaves both accessors null, so the result is empty.
            if (sourceAccessor != null && targetAccessor != null)
            {
                VpuPortCopyInformation connectCopy = new VpuPortCopyInformation
                {
                    SourceAccessor = sourceAccessor,
                    TargetAccessor = targetAccessor,
                    SourceIndex = sourceIndex,
                    TargetIndex = targetIndex,
                    ElementCount = elementCount
                };
                result.Add(connectCopy);
            }

            return result;
        }

        /// <summary>
        /// Changes entries in place. For example, start 4 and count 3 become offset 32 and count
        /// 24, since sizeof(double) is 8.
        /// </summary>
        private static IList<VpuPortCopyInformation> FixSizes(IList<VpuPortCopyInformation> connections)
        {
            foreach (VpuPortCopyInformation connection in connections)
            {
                connection.ElementCount = connection.ElementCount * sizeof(double);
                connection.SourceIndex = connection.SourceIndex * sizeof(double);
                connection.TargetIndex = connection.TargetIndex * sizeof(double);
            }

            return connections;
        }
    }

    /// <summary>
    /// Describes one copy between two accessors' Values arrays. Before FixSizes the values count
    /// port elements, and after it they are scaled by eight.
    /// </summary>
    internal class VpuPortCopyInformation
    {
        public IVpuPortsAccessor SourceAccessor { get; set; }
        public int SourceIndex { get; set; }
        public IVpuPortsAccessor TargetAccessor { get; set; }
        public int TargetIndex { get; set; }
        public int ElementCount { get; set; }
    }
}
