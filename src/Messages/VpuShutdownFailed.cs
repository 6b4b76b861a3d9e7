/*
 * Error message reported when a VPU shutdown fails. It is shown in a message box and carries the
 * VPU as its parameter.
 */
using torneTec.Veos.Common.Libraries.WcfTypes;
using torneTec.Veos.Common.Libraries.VeosTypes;

namespace torneTec.Veos.Components.VpuManager.Messages
{
    public class VpuShutdownFailed : OffSimRawMessage
    {
        public VpuShutdownFailed(object vpu)
            : base(Severity.Error)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            // Message code 13 follows the start failure (12) and comes before the trigger failure
            // (14).
            MessageCode = 13;
            DialogFormat = DialogFormat.ShowInMessageBox;

            this.AddParameter(vpu);
        }
    }
}
