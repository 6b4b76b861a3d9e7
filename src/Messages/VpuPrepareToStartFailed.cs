/*
 * Error message reported when preparing a VPU to start fails. It is shown in a message box and
 * carries the VPU as its parameter.
 */
using torneTec.Veos.Common.Libraries.WcfTypes;
using torneTec.Veos.Common.Libraries.VeosTypes;

namespace torneTec.Veos.Components.VpuManager.Messages
{
    public class VpuPrepareToStartFailed : OffSimRawMessage
    {
        public VpuPrepareToStartFailed(object vpu)
            : base(Severity.Error)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            // Message code 12 sits between the download failure (11) and the shutdown failure
            // (13).
            MessageCode = 12;
            DialogFormat = DialogFormat.ShowInMessageBox;

            this.AddParameter(vpu);
        }
    }
}
