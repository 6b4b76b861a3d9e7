/*
 * Defines the messages the VPU manager component raises, one class per message kind, each deriving
 * from OffSimRawMessage. Every constructor passes its severity to the base constructor. It then
 * stamps the message with the component's module name and module numbers from VpuManagerComponent,
 * a message code and a global-button dialog format, and finally adds its parameters. The classes
 * keep no state beyond what those calls set, so constructing one fully configures it, and callers
 * only pick the class and supply the parameter values.
 */
using torneTec.Veos.Common.Libraries.WcfTypes;
using torneTec.Veos.Common.Libraries.VeosTypes;

namespace torneTec.Veos.Components.VpuManager.Messages
{
    public class OsimMessageServiceInfo : OffSimRawMessage
    {
        /// <summary>
        /// The base constructor always runs before this body, so the severity is in place before
        /// the identity, code and dialog format are assigned here.
        /// </summary>
        public OsimMessageServiceInfo(object vpu, string targetMessage)
            : base(Severity.INFORMATION)
        {
            // Module name and both module numbers come from VpuManagerComponent constants, so
            // every message in this file reports the same module identity and only the code and
            // severity tell them apart.
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            // Codes 16, 17 and 18 are the information, warning and error variants of the same
            // two-parameter service message, and the three classes differ only in severity and
            // code.
            MessageCode = 16;
            // GlobalButton is set in every class here, so no message in this file varies its
            // dialog format.
            DialogFormat = DialogFormat.GlobalButton;
            // The VPU argument is added before the target message text, and the warning and error
            // service classes keep this same order.
            AddParameter(vpu);
            AddParameter(targetMessage);
        }
    }

    public class OsimMessageServiceWarning : OffSimRawMessage
    {
        public OsimMessageServiceWarning(object vpu, string targetMessage)
            : base(Severity.WARNING)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 17;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(vpu);
            AddParameter(targetMessage);
        }
    }

    public class OsimMessageServiceError : OffSimRawMessage
    {
        public OsimMessageServiceError(object vpu, string targetMessage)
            : base(Severity.ERROR)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 18;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(vpu);
            AddParameter(targetMessage);
        }
    }

    public class FatalErrorFromVpu : OffSimRawMessage
    {
        /// <summary>
        /// Codes 25 and 26 carry only the VPU parameter and differ by severity: this one is fatal,
        /// while ErrorFromVpu is an error.
        /// </summary>
        public FatalErrorFromVpu(object vpu)
            : base(Severity.FATAL)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 25;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(vpu);
        }
    }

    public class ErrorFromVpu : OffSimRawMessage
    {
        public ErrorFromVpu(object vpu)
            : base(Severity.ERROR)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 26;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(vpu);
        }
    }

    public class SignalGeneratorCompilationError : OffSimRawMessage
    {
        /// <summary>
        /// The only parameter is the stimulus variable name, typed as object, so callers are not
        /// limited to passing a string.
        /// </summary>
        public SignalGeneratorCompilationError(object stimulusVariableName)
            : base(Severity.ERROR)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 28;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(stimulusVariableName);
        }
    }

    public class LoggingNotEnabled : OffSimRawMessage
    {
        public LoggingNotEnabled(object vpu)
            : base(Severity.WARNING)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 39;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(vpu);
        }
    }

    public class LicenceNotFound : OffSimRawMessage
    {
        /// <summary>
        /// The VPU arrives here as an already built OffSimMessageParameter rather than a plain
        /// object, and the licence name follows it as plain text.
        /// </summary>
        public LicenceNotFound(OffSimMessageParameter vpuLink, string licenseName)
            : base(Severity.ERROR)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 40;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(vpuLink);
            AddParameter(licenseName);
        }
    }

    public class VpuExecutionFailedMessage : OffSimRawMessage
    {
        /// <summary>
        /// Codes 43 and 44 both take a prepared VPU link parameter, and this fatal message and the
        /// warning in NonRespondingDeviceShutdownMessage differ only in severity and code.
        /// </summary>
        public VpuExecutionFailedMessage(OffSimMessageParameter vpuLink)
            : base(Severity.FATAL)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 43;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(vpuLink);
        }
    }

    public class NonRespondingDeviceShutdownMessage : OffSimRawMessage
    {
        public NonRespondingDeviceShutdownMessage(OffSimMessageParameter vpuLink)
            : base(Severity.WARNING)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 44;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(vpuLink);
        }
    }

    public class SabShutdown : OffSimRawMessage
    {
        /// <summary>
        /// The simulation time is added as a double, the only floating-point parameter among these
        /// messages.
        /// </summary>
        public SabShutdown(double simulationTime)
            : base(Severity.INFORMATION)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 52;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(simulationTime);
        }
    }

    public class SmartFeatureManagerError : OffSimRawMessage
    {
        /// <summary>
        /// Codes 53 through 56 each wrap one text from the smart feature manager.
        /// SmartFeatureManagerError and ErrorMessageFromSmartFeatureManager share error severity
        /// but keep separate codes, 53 and 56.
        /// </summary>
        public SmartFeatureManagerError(string message)
            : base(Severity.ERROR)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 53;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(message);
        }
    }

    public class InfoMessageFromSmartFeatureManager : OffSimRawMessage
    {
        public InfoMessageFromSmartFeatureManager(string message)
            : base(Severity.INFORMATION)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 54;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(message);
        }
    }
    public class WarningMessageFromSmartFeatureManager : OffSimRawMessage
    {
        public WarningMessageFromSmartFeatureManager(string message)
            : base(Severity.WARNING)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 55;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(message);
        }
    }
    public class ErrorMessageFromSmartFeatureManager : OffSimRawMessage
    {
        public ErrorMessageFromSmartFeatureManager(string message)
            : base(Severity.ERROR)
        {
            ModuleName = VpuManagerComponent.ModuleName;
            MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            MessageCode = 56;
            DialogFormat = DialogFormat.GlobalButton;
            AddParameter(message);
        }
    }
    
    public class CodeCoverageFailedMessage : OffSimRawMessage
    {
        /// <summary>
        /// The tool name is added first, then the tool's integer exit code. Member access through
        /// this here has the same effect as the unqualified assignments in the other classes.
        /// </summary>
        public CodeCoverageFailedMessage(string tool, int exitCode)
            : base(Severity.ERROR)
        {
            this.ModuleName = VpuManagerComponent.ModuleName;
            this.MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            this.SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            this.MessageCode = 57;
            this.DialogFormat = DialogFormat.GlobalButton;
            this.AddParameter(tool);
            this.AddParameter(exitCode);
        }
    }

    public class CodeCoverageOutputPath : OffSimRawMessage
    {
        public CodeCoverageOutputPath(string path)
            : base(Severity.INFORMATION)
        {
            this.ModuleName = VpuManagerComponent.ModuleName;
            this.MainModuleNumber = VpuManagerComponent.MainModuleNumber;
            this.SubModuleNumber = VpuManagerComponent.SubModuleNumber;
            this.MessageCode = 58;
            this.DialogFormat = DialogFormat.GlobalButton;
            // The path is wrapped in a parameter named url instead of being added as raw text,
            // unlike every other string parameter in this file.
            this.AddParameter(new OffSimMessageParameter("url", path));
        }
    }
}
