// Stand-in for the simulator host's core library: its exception, messages, log file and
// directory access.
using System;
using System.Collections.Generic;
using System.IO;

namespace torneTec.Veos.Libraries.VeosCore.Exceptions
{
  public class VeosCoreException : Exception
  {
    public VeosCoreException(string message)
      : base(message)
    {
    }
  }
}

namespace torneTec.Veos.Libraries.VeosCore.MessageHandling
{
  public enum Severity
  {
    Info,
    Success,
    Warning,
    Error,
    Fatal
  }

  public enum DialogFormat
  {
    ValueOnly,
    Extended,
    StructuredAndDetailedText
  }

  /// <summary>
  /// A message of a module, identified by its module numbers and code, with its parameters in order.
  /// </summary>
  public abstract class VeosBaseMessage
  {
    private readonly List<object> parameters = new();

    protected VeosBaseMessage()
    {
    }

    protected VeosBaseMessage(Severity severity)
    {
      Severity = severity;
    }

    public string ModuleName { get; protected set; }

    public int MainModuleNumber { get; protected set; }

    public int SubModuleNumber { get; protected set; }

    public int MessageCode { get; protected set; }

    public DialogFormat DialogFormat { get; protected set; }

    public Severity Severity { get; protected set; }

    public IReadOnlyList<object> Parameters => parameters;

    protected void AddParameter(object parameter)
    {
      parameters.Add(parameter);
    }
  }
}

namespace torneTec.Veos.Libraries.VeosCore.Logging
{
  /// <summary>
  /// A log file that writes one line per trace while it is started, up to its maximum size.
  /// </summary>
  public sealed class LogFile
  {
    private readonly long maximumSize;
    private StreamWriter writer;

    public LogFile(long maximumSize)
    {
      this.maximumSize = maximumSize;
    }

    /// <summary>
    /// Never started by the host's libraries, so its traces go nowhere unless a host starts it.
    /// </summary>
    public static LogFile Default { get; } = new LogFile(long.MaxValue);

    public void Start(string path, bool append)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      var stream = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
      lock (this)
      {
        writer = new StreamWriter(stream) { AutoFlush = true };
      }
    }

    public void Stop()
    {
      lock (this)
      {
        writer?.Dispose();
        writer = null;
      }
    }

    public void Trace(string moduleName, string text)
    {
      lock (this)
      {
        if (writer != null && writer.BaseStream.Length < maximumSize)
        {
          writer.WriteLine($"{DateTime.UtcNow:O} {moduleName}: {text}");
        }
      }
    }
  }
}

namespace torneTec.Veos.Libraries.VeosCore.FileSystem
{
  public interface IDirectoryAccess
  {
    string FullPath { get; }
  }

  public sealed class DirectoryAccess : IDirectoryAccess
  {
    public DirectoryAccess(string fullPath)
    {
      FullPath = fullPath;
    }

    public string FullPath { get; }
  }
}
