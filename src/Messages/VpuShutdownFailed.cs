using torneTec.Veos.Common.Libraries.WcfTypes;
using torneTec.Veos.Common.Libraries.VeosTypes;

namespace torneTec.Veos.Components.VpuManager.Messages
{
    /// <summary>
    /// Error shown in a message box when shutting down or reloading a unit fails.
    /// </summary>
    public class VpuShutdownFailed : OffSimRawMessage
    {
        public VpuShutdownFailed(object vpu)
            : base(Severity.Error)
        {
            ModuleName = "VpuManager";
            MainModuleNumber = 99;
            SubModuleNumber = 800;
            MessageCode = 13;
            DialogFormat = DialogFormat.ShowInMessageBox;

            this.AddParameter(vpu);
        }
    }
}
