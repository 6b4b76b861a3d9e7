/*
 * Collects bus trigger commands and executes all of them in insertion order when triggered. Both
 * methods lock the list, so an Add made during Trigger waits until every command has run. Commands
 * are never removed.
 */
using System.Collections.Generic;

using torneTec.Veos.Components.BusCommunication;


namespace torneTec.Veos.Components.VpuManager.Internal.SimCommands
{
  internal sealed class BussesCommandPart
  {
    private readonly List<ITriggerCommand> busTriggers = new List<ITriggerCommand>(16);

    public void Add(ITriggerCommand triggerCommand)
    {
      lock (this.busTriggers)
      {
        this.busTriggers.Add(triggerCommand);
      }
    }

    public void Trigger()
    {
      lock (this.busTriggers)
      {
        if (this.busTriggers.Count == 0)
        {
          return;
        }

        foreach (var trigger in this.busTriggers)
        {
          trigger.Execute();
        }
      }
    }
  }
}
