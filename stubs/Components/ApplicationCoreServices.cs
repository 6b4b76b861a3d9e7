// Stand-in for the simulator host's application core services: the application's environment
// and its directories, set up under one root folder.
using System.IO;

using torneTec.Veos.Components.ApplicationCoreServices.Environment;
using torneTec.Veos.Libraries.VeosCore.FileSystem;

namespace torneTec.Veos.Components.ApplicationCoreServices.Environment
{
  public interface IApplicationEnvironment
  {
    IDirectoryAccess LogDirectory { get; }

    IDirectoryAccess GlobalUserSettingsDirectory { get; }

    IDirectoryAccess TemporaryDirectory { get; }

    IApplicationRootDirectory ApplicationRootDirectory { get; }
  }

  public interface IApplicationRootDirectory
  {
    IDirectoryAccess ToolsFolder { get; }

    IDirectoryAccess SimulatorExtensionsFolder { get; }

    /// <summary>
    /// Null when the folder does not exist.
    /// </summary>
    IDirectoryAccess X86BinaryFilesFolder { get; }

    /// <summary>
    /// Null when the folder does not exist.
    /// </summary>
    IDirectoryAccess X64BinaryFilesFolder { get; }
  }

  /// <summary>
  /// The environment under one root folder; the constructor creates every folder it names.
  /// </summary>
  public sealed class ApplicationEnvironment : IApplicationEnvironment, IApplicationRootDirectory
  {
    private readonly string rootPath;

    public ApplicationEnvironment(string rootPath)
    {
      this.rootPath = Path.GetFullPath(rootPath);
      foreach (string folder in new[] { "logs", "settings", "temp", "tools", "extensions", "bin/x86", "bin/x64" })
      {
        Directory.CreateDirectory(Path.Combine(this.rootPath, folder));
      }
    }

    public IDirectoryAccess LogDirectory => Folder("logs");

    public IDirectoryAccess GlobalUserSettingsDirectory => Folder("settings");

    public IDirectoryAccess TemporaryDirectory => Folder("temp");

    public IApplicationRootDirectory ApplicationRootDirectory => this;

    public IDirectoryAccess ToolsFolder => Folder("tools");

    public IDirectoryAccess SimulatorExtensionsFolder => Folder("extensions");

    public IDirectoryAccess X86BinaryFilesFolder => ExistingFolder("bin/x86");

    public IDirectoryAccess X64BinaryFilesFolder => ExistingFolder("bin/x64");

    private DirectoryAccess Folder(string folder) => new(Path.Combine(rootPath, folder));

    private DirectoryAccess ExistingFolder(string folder) => Directory.Exists(Path.Combine(rootPath, folder)) ? Folder(folder) : null;
  }
}

namespace torneTec.Veos.Components.ApplicationCoreServices
{
  public sealed class ApplicationCoreServicesComponent : IApplicationCoreServices
  {
    public ApplicationCoreServicesComponent(string rootPath)
    {
      ApplicationEnvironment = new ApplicationEnvironment(rootPath);
    }

    public IApplicationEnvironment ApplicationEnvironment { get; }
  }
}
