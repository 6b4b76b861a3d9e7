/*
 * Builds code coverage reports on a background worker. CreateCodeCoverageEnvironment has to run
 * first: when CTCHOME is set, it fixes the measurement folder, either from an existing
 * CTC_DATA_PATH or by creating one under Temp and exporting it. Run stores the VPU list and starts
 * the worker. For each VPU that supports coverage, the worker waits for MON.dat in that folder,
 * runs ctcpost.exe to produce a per-VPU post file, then runs ctc2html.bat to render it into the
 * VPU's target directory. The completion handler reports either the resulting folder or the error.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using torneTec.Veos.Common.Libraries.VeosCore;
using torneTec.Veos.Common.Libraries.VeosObjectModel;
using torneTec.Veos.Common.Libraries.VeosTypes;
using torneTec.Veos.Common.Libraries.WcfTypes;
using torneTec.Veos.Components.SimulationModuleManager;
using torneTec.Veos.Components.VpuManager.Exceptions;
using torneTec.Veos.Components.VpuManager.Messages;
using torneTec.Veos.Libraries.EnvironmentManager;

namespace torneTec.Veos.Components.VpuManager.Internal
{
	internal class CodeCoverageHandler
	{
		/// <summary>
		/// Milliseconds each external tool may run in StartProcess before it is killed.
		/// </summary>
		private const int CtcConvTimeout = 5000;

		private readonly BackgroundWorker ctcBgw = new BackgroundWorker();
		private IVpuList vpuList;
		/// <summary>
		/// Stays empty until CreateCodeCoverageEnvironment sets it; while empty, Path.Combine
		/// yields bare relative names such as "MON.dat".
		/// </summary>
		private string measurementOutputFolder = string.Empty;

		public CodeCoverageHandler()
		{
			// Required because ReportProgress throws InvalidOperationException on a worker that
			// does not report progress.
			this.ctcBgw.WorkerReportsProgress = true;
			this.ctcBgw.DoWork += CreateCodeCoverageOutput;
			this.ctcBgw.RunWorkerCompleted += CodeCoverageOutputCompleted;
		}

		public void Run(IVpuList vpuList)
		{
			this.vpuList = vpuList;
			this.ctcBgw.RunWorkerAsync();
		}

		private void CodeCoverageOutputCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// An exception thrown in DoWork, such as a wait timeout from RunWithTimeout, arrives
			// here; its message is sent once for every VPU in the list, not only the failing one.
			if (e.Error != null)
			{
				// error occured
				Exception calculationError = e.Error;
				foreach (var vpu in this.vpuList)
				{
					OffSimMessageForwarder.Submit(new OsimMessageServiceInfo(new OffSimMessageParameter(vpu.VpuObjectModel.Id,vpu.VpuObjectModel.Name),calculationError.Message));
				}
			}
			// the progress was completed successfully
			else if (e.Result != null)
			{
				// Result holds the folder of the last VPU whose reports succeeded; when none
				// succeeded it stays null and nothing is sent.
				OffSimMessageForwarder.Submit(new CodeCoverageOutputPath(e.Result.ToString()));
			}
		}

		private void CreateCodeCoverageOutput(object sender, DoWorkEventArgs doWorkEventArgs)
		{
			var bw = (BackgroundWorker)sender;
			var envVariables = Environment.GetEnvironmentVariables();
			// Without CTCHOME the worker does nothing and its Result stays null.
			if (envVariables.Contains("CTCHOME"))
			{
				foreach (var vpu in this.vpuList)
				{
					if (vpu.VpuObjectModel.CodeCoverageSupported)
					{
						// For example, target directory "C:\cov" and VPU name "Vpu1" give
						// "C:\cov\Vpu1".
						var outputFolder = Path.Combine(vpu.VpuObjectModel.Configuration.CodeCoverageTargetDirectory, vpu.VpuObjectModel.Name);

						if (outputFolder != string.Empty)
						{
							if (!Directory.Exists(outputFolder))
							{
								Directory.CreateDirectory(outputFolder);
							}

							// Matches a custom file named Mon.sym in any letter case; a VPU
							// without one is skipped.
							var symbolFile = vpu.VpuObjectModel.VpuFileReferences.CustomFiles.FirstOrDefault(item => string.Equals("Mon.sym", Path.GetFileName(item.Name), StringComparison.InvariantCultureIgnoreCase));
							var ctcpostExePath = Path.Combine(envVariables["CTCHOME"].ToString(), "ctcpost.exe");
							var ctc2HtmlExePath = Path.Combine(envVariables["CTCHOME"].ToString(), "ctc2html.bat");
							if (symbolFile != null)
							{
								var pathChecker = new Func<string, bool>(this.CheckFile);
								var symbolFileInfo = symbolFile.Reference;
								var ctcDatFilePath = Path.Combine(this.measurementOutputFolder, "MON.dat"); //<= tempfolder                       
								var postFilePath = Path.Combine(this.measurementOutputFolder, string.Format("{0}_postfile.txt", vpu.VpuObjectModel.Name));
								var ctcpostParam = string.Format("\"{0}\" \"{1}\" -p \"{2}\"", symbolFileInfo.FullName, ctcDatFilePath, postFilePath);
								var ctc2HtmlParam = string.Format(" -i \"{0}\" -o \"{1}\" -nsb", postFilePath, outputFolder);

								// The old post file is removed first, so the wait before ctc2html
								// only succeeds once ctcpost has written a new one.
								if (File.Exists(postFilePath))
								{
									File.Delete(postFilePath);
								}                                // run ctcpost.exe
								// If MON.dat does not appear within 2000 ms, RunWithTimeout
								// throws, which ends the whole worker with that error and skips
								// the remaining VPUs.
								if (this.RunWithTimeout(pathChecker, ctcDatFilePath, 2000))
								{
									this.StartProcess(ctcpostExePath, ctcpostParam);
								}

								// run ctc2html.exe
								if (this.RunWithTimeout(pathChecker, postFilePath, 2000) && this.StartProcess(ctc2HtmlExePath, ctc2HtmlParam))
								{
									// Reached only when the post file appeared and ctc2html exited
									// with code 0.
									doWorkEventArgs.Result = outputFolder;
									bw.ReportProgress(100, outputFolder);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Polls every 10 ms and returns only once the file exists, so the result is always true.
		/// </summary>
		private bool CheckFile(string filePath)
		{
			// Set up the worker's wait cycle - wait until file has been created
			while (!File.Exists(filePath))
			{
				Thread.Sleep(10);
			}

			return true;
		}

		/// <summary>
		/// Runs the check as an asynchronous delegate and waits up to timeout ms for a handle that
		/// its completion callback sets; on timeout it throws rather than returning false.
		/// </summary>
		private bool RunWithTimeout(Func<string, bool> action, string filePath, int timeout)
		{
			// Set up callback (cleanup task) which signals completion
			var waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
			var callBack = new AsyncCallback(ar =>
			{
				waitHandle.Set();
			});

			// Start long running task
			var ar = action.BeginInvoke(filePath, callBack, null);

			// Wait for task to complete, then clean up
			if (waitHandle.WaitOne(timeout))
			{
				return action.EndInvoke(ar);
			}

			// Operation timed out withou the file created - throw exception
			throw new Exception(String.Format("File not found {0} in the timeout specified.", filePath));
		}

		/// <summary>
		/// Starts the tool without a shell or window and waits up to CtcConvTimeout ms, killing it
		/// on timeout. Every exception, including its own timeout and start failures, is caught and
		/// turned into false, so only a nonzero exit code sends a failure message.
		/// </summary>
		private bool StartProcess(string processName, string param)
		{
			try
			{
				var p = new ProcessStartInfo(processName, param) { UseShellExecute = false, CreateNoWindow = true };
				var process = Process.Start(p);
				if (process == null)
				{
					throw new Exception(String.Format("CTC Code coverage {0} error", processName));
				}
				else
				{
					if (!process.WaitForExit(CtcConvTimeout))
					{
						process.Kill();
						process.Close();
						throw new Exception("Timeout occurred on CTC Code coverage generation");
					}
				}

				var processReturnValue = process.ExitCode;
				process.Close();

				if (processReturnValue != 0)
				{
					// For example, "C:\ctc\ctc2html.bat" becomes "CTC2HTML".
					var processExecName = (Path.GetFileNameWithoutExtension(processName) ?? String.Empty).ToUpperInvariant();
					OffSimMessageForwarder.Submit(new CodeCoverageFailedMessage(processExecName, processReturnValue));
					return false;
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void CreateCodeCoverageEnvironment()
		{
			var envVariables = Environment.GetEnvironmentVariables();
			if (envVariables.Contains("CTCHOME"))
			{

				// An existing CTC_DATA_PATH is left as is and names the measurement folder.
				if (!envVariables.Contains("CTC_DATA_PATH"))
				{
					// The folder is Temp\vendor\application\version; setting the variable in this
					// process lets the tools started later inherit it.
					var tempFolder = Environment.GetEnvironmentVariable("Temp");
								var vendorName = EnvironmentManager.Instance.ApplicationInformation.GetVendorsShortName();
								var appName = EnvironmentManager.Instance.ApplicationInformation.ApplicationReadableName;
								var versionString = EnvironmentManager.Instance.ApplicationInformation.ApplicationVersionAsString;
								this.measurementOutputFolder = Path.Combine(tempFolder, vendorName, appName, versionString);
								if (!Directory.Exists(this.measurementOutputFolder))
								{
							Directory.CreateDirectory(this.measurementOutputFolder);
						}
						Environment.SetEnvironmentVariable("CTC_DATA_PATH", this.measurementOutputFolder);
				}
				else
				{
					this.measurementOutputFolder = envVariables["CTC_DATA_PATH"].ToString();
				}
			}
		}
	}
}
