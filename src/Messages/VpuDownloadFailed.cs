/*
 * Error message reported when a VPU download fails. It is shown in a message box and carries the
 * VPU as its only parameter.
 */
using torneTec.Veos.Common.Libraries.WcfTypes;
using torneTec.Veos.Common.Libraries.VeosTypes;

namespace torneTec.Veos.Components.VpuManager.Messages
{
    public class VpuDownloadFailed : OffSimRawMessage
    {
        public VpuDownloadFailed(object vpu)
            : base(Severity.Error)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            // The message code separates this message from the other VPU manager messages, which
            // use 12 to 14.
            MessageCode = 11;
            DialogFormat = DialogFormat.ShowInMessageBox;

            this.AddParameter(vpu);
        }
    }
}
