/*
 * Error message reported when a VPU step fails. It is shown in a message box and carries the VPU
 * and the simulation time of the failure.
 */
using torneTec.Veos.Common.Libraries.WcfTypes;
using torneTec.Veos.Common.Libraries.VeosTypes;

namespace torneTec.Veos.Components.VpuManager.Messages
{
    public class VpuTriggerFailed : OffSimRawMessage
    {
        public VpuTriggerFailed(object vpu, double simulationTime)
            : base(Severity.Error)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 14;
            DialogFormat = DialogFormat.ShowInMessageBox;

            // The parameters are added in order, with the VPU first and the simulation time
            // second.
            this.AddParameter(vpu);
            this.AddParameter(simulationTime);
        }
    }
}
