// Stand-in for the simulator host's host-access contract: what a step asks of a unit.
using System;

namespace torneTec.Veos.Contracts.HostAccess;

/// <summary>
/// Step and Bus are flags; StepTrigger and BusTrigger are other names of the same flags.
/// </summary>
[Flags]
public enum StepFlags
{
  Step = 1,
  StepTrigger = Step,
  Bus = 2,
  BusTrigger = Bus
}
