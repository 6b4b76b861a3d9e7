/*
 * Compiles C# signal-generator source for stimulus variables at runtime, then evaluates those
 * signals on each simulation step and writes the results to target memory. SetStimulusVariable
 * handles three cases: it compiles a signal for an unknown Id, recompiles when the incoming
 * generator reports changed code, and otherwise copies the new settings into the stored entry.
 * StimulateVpu evaluates every stored signal whose generator is enabled and inside its time
 * window, and passes the converted bytes to the delegate given to the constructor.
 * CompleteStimulation drops all entries. All three public methods take the same lock, so an update
 * never overlaps a stimulation pass.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using torneTec.Veos.Common.Libraries.VeosCore;
using torneTec.Veos.Common.Libraries.VeosTypes;
using torneTec.Veos.Components.VpuManager.Exceptions;
using torneTec.Veos.Common.Libraries.WcfTypes;
using torneTec.Veos.Components.VpuManager.Messages;

using Microsoft.CSharp;

namespace torneTec.Veos.Components.VpuManager.Internal
{
    internal class Stimulator : IStimulator
    {
        #region Attributes

        /// <summary>
        /// Maps each registered stimulus variable to its compiled signal. The key is the first
        /// instance seen for an Id, and later instances with that Id are folded into it rather than
        /// stored.
        /// </summary>
        private Dictionary<IStimulusVariable, ICompiledSignal> compiledSignals;

        /// <summary>
        /// Target write delegate, called with the variable's address, the value bytes, the data
        /// type and an element count of 1.
        /// </summary>
        private Action<uint, byte[], BaseType, uint> writeTargetArray;

        private object accessLock = new object();

        #endregion

        #region Constructor

        public Stimulator(Action<uint, byte[], BaseType, uint> writeTargetArray)
        {
            this.compiledSignals = new Dictionary<IStimulusVariable, ICompiledSignal>();
            this.writeTargetArray = writeTargetArray;
        }

        #endregion

        #region IStimulator

        public void SetStimulusVariable(IStimulusVariable stimulusVariable)
        {
            lock (accessLock)
            {
                // Matching is by Id and not by key equality, so a fresh object for a known
                // variable updates the stored entry instead of adding a second one.
                IStimulusVariable existingStimulusVariable =
                    compiledSignals.Keys.FirstOrDefault(stimulus => stimulus.Id == stimulusVariable.Id);

                if (existingStimulusVariable == null)
                {
                    CreateCompiledSignal(stimulusVariable);
                }
                else
                {
                    // Only a code change triggers a new compile. Every other change is copied onto
                    // the stored generator, which avoids a compile on each parameter update.
                    if (stimulusVariable.SignalGenerator.SignalCodeUpdated)
                    {
                        existingStimulusVariable.SignalGenerator = stimulusVariable.SignalGenerator;
                        // The stored key object is kept and its entry is overwritten with the
                        // newly compiled signal.
                        CreateCompiledSignal(existingStimulusVariable);
                    }
                    else
                    {
                        // Settings are copied field by field because the stored generator remains
                        // the object that StimulateVpu reads through the dictionary key.
                        existingStimulusVariable.SignalGenerator.SignalParameters =
                            stimulusVariable.SignalGenerator.SignalParameters;
                        existingStimulusVariable.SignalGenerator.StartTime =
                            stimulusVariable.SignalGenerator.StartTime;
                        existingStimulusVariable.SignalGenerator.StopTime =
                            stimulusVariable.SignalGenerator.StopTime;
                        existingStimulusVariable.SignalGenerator.Enabled = stimulusVariable.SignalGenerator.Enabled;
                        existingStimulusVariable.SignalGenerator.SampleTimeInterval =
                            stimulusVariable.SignalGenerator.SampleTimeInterval;
                        existingStimulusVariable.SignalGenerator.SignalType = stimulusVariable.SignalGenerator.SignalType;
                        // The compiled signal took its parameters and XY values when it was
                        // compiled, so it is given the new ones as well.
                        compiledSignals[existingStimulusVariable].SignalParameters = stimulusVariable.SignalGenerator.SignalParameters;
                        compiledSignals[existingStimulusVariable].XYValues = stimulusVariable.SignalGenerator.XyValues;
                    }
                }
            }
        }

        public void CompleteStimulation()
        {
            lock (accessLock)
            {
                // After this, StimulateVpu writes nothing until variables are set again.
                compiledSignals.Clear();
            }
        }

        public void StimulateVpu(double currentTime)
        {
            lock (accessLock)
            {
                foreach (IStimulusVariable stimulusVariable in compiledSignals.Keys)
                {
                    // This stays 0 for an asynchronous signal with a zero interval, and for any
                    // signal type not handled below; 0 is still written to the target in those
                    // cases.
                    double value = 0;
                    ISignalGenerator signalGenerator = stimulusVariable.SignalGenerator;
                    // Both bounds are inclusive. Outside the window, or when the generator is
                    // disabled, nothing is written for this variable.
                    if (signalGenerator.Enabled && currentTime >= signalGenerator.StartTime
                        && currentTime <= signalGenerator.StopTime)
                    {
                        ICompiledSignal signal;
                        if (compiledSignals.TryGetValue(stimulusVariable, out signal))
                        {
                            switch (signalGenerator.SignalType)
                            {
                                case SignalType.FreerunningSignal:
                                    // The signal receives time relative to its start: with
                                    // StartTime 2.0 and currentTime 2.35, it is called with 0.35.
                                    value = signal.Generate(currentTime - signalGenerator.StartTime);
                                    break;
                                case SignalType.AsynchronSignal:
                                    // The interval is treated as zero when it lies within 1e-13,
                                    // which avoids dividing by it. For a nonzero interval, time is
                                    // held at the last whole sample: with StartTime 1.0, interval
                                    // 0.1 and currentTime 1.37, the floor of 3.7 gives 3 cycles
                                    // and Generate(0.3).
                                    if (Math.Abs(signalGenerator.SampleTimeInterval - 0.0) > 1e-13)
                                    {
                                        ulong cycleCount =
                                            (ulong)
                                            Math.Floor((currentTime - signalGenerator.StartTime) /
                                                       signalGenerator.SampleTimeInterval);
                                        value = signal.Generate(cycleCount * signalGenerator.SampleTimeInterval);
                                    }
                                    break;
                            }
                            // The double value is converted to the byte layout of the variable's
                            // own data type before it is written.
                            writeTargetArray(stimulusVariable.Address,
                                             DataConverter.GetByteArray(stimulusVariable.DataType, value),
                                             stimulusVariable.DataType, 1);
                        }
                    }
                }
            }
        }

        #endregion

        #region Helper methods

        private void CreateCompiledSignal(IStimulusVariable stimulus)
        {
            var signalGenerator = stimulus.SignalGenerator;

            // A variable without a generator is never added, so it is never stimulated.
            if (signalGenerator != null)
            {
                ICompiledSignal signal = CompileSignal(signalGenerator, stimulus);
                // The XY values are assigned here, while the parameters are assigned inside
                // CompileSignal.
                signal.XYValues = stimulus.SignalGenerator.XyValues;
                compiledSignals[stimulus] = signal;
            }
            
        }

        private ICompiledSignal CompileSignal(ISignalGenerator signalGenerator, IStimulusVariable stimulusVariable)
        {
            using var provider = new CSharpCodeProvider();

            Assembly executingAssembly = Assembly.GetExecutingAssembly();

            // The types library is referenced from the directory of the running assembly, so the
            // signal code can use its types.
            var veosBinDirectory = Path.GetDirectoryName(executingAssembly.Location);

            if (veosBinDirectory == null)
            {
                throw new VpuManagerException("Failed to get VEOS bin directory");
            }

            var torneTecVeosCommonLibrariesVeosTypesFile = Path.Combine(veosBinDirectory,
                @"torneTec.Veos.Common.Libraries.VeosTypes.dll");

            // GenerateInMemory makes the compiled assembly available through CompiledAssembly
            // without keeping an output file.
            var cp = new CompilerParameters
            {
                GenerateInMemory = true
            };

            cp.ReferencedAssemblies.Add("System.Drawing.dll");
            cp.ReferencedAssemblies.Add(torneTecVeosCommonLibrariesVeosTypesFile);

            var cr = provider.CompileAssemblyFromSource(cp, signalGenerator.SignalCode);

            // On a return value of 1, the compiler output lines are joined without separators, an
            // error message is submitted, and an exception is thrown. The throw stops
            // CreateCompiledSignal before it registers anything.
            if (cr.NativeCompilerReturnValue == 1)
            {
                var compileResult = new StringBuilder();
                foreach (var line in cr.Output)
                {
                    compileResult.Append(line);
                }

                OffSimMessageForwarder.Submit(
                    new SignalGeneratorCompilationError(new OffSimMessageParameter(stimulusVariable.Id,
                                                                                   stimulusVariable.Name)),
                    OffSimMessageType.Error);
                throw new VpuManagerException(
                    string.Format(
                        "The signal generator for stimulus variable '{0}' could not be compiled. Compile messages: {1}",
                        stimulusVariable.Name,
                        compileResult.ToString()));
            }

            var types = cr.CompiledAssembly.GetTypes();
            // The first type in the compiled assembly is created through its parameterless
            // constructor and cast to ICompiledSignal. If that type does not implement the
            // interface, the cast throws.
            var compiledSignal = (ICompiledSignal)Activator.CreateInstance(types[0]);
            // These are the parameters at compile time; SetStimulusVariable later replaces them
            // directly on the signal without recompiling.
            compiledSignal.SignalParameters = signalGenerator.SignalParameters;
            return compiledSignal;
        }

        #endregion
    }
}
