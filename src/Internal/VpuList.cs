namespace torneTec.Veos.Components.VpuManager.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// This class represents a list of all available VPUs.
    /// </summary>
    [Serializable]
    internal class VpuList : List<ISilPilVpu>, IVpuList
    {
        #region Properties

        /// <summary>
        /// Gets a pilvpu using its guid id.
        /// </summary>
        /// <param name="guid">The guid.</param>
        /// <returns>The ISilPilVpu</returns>
        public ISilPilVpu this[Guid guid]
        {
            // Linear search over all VPUs by object model id.
            get
            {
                // Returns null when no VPU has the id; if several share it, the first in list
                // order is returned.
                return this.FirstOrDefault(vpu => vpu.VpuObjectModel.Id == guid);
            }
        }
        #endregion Properties
    }
}
