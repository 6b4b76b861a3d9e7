/*
 * Fatal VpuManager message, code 13, raised when a host process cannot start. It carries the
 * application process type and then its name as parameters, in that order, for the message text.
 */
using torneTec.Veos.Libraries.VeosCore.MessageHandling;

namespace torneTec.Veos.Components.VpuManager.Messages
{
    internal sealed class CouldNotStartHostMessage : VeosBaseMessage
    {
        public CouldNotStartHostMessage(string applicationProcessType, string applicationProcessName)
            : base(Severity.Fatal)
        {
            ModuleName = "VpuManager";
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 13;
            DialogFormat = DialogFormat.StructuredAndDetailedText;
            AddParameter(applicationProcessType);
            AddParameter(applicationProcessName);
        }
    }
}
