/*
 * Builds a synth's module graph from XML, then rewrites and prepares it in passes that a caller
 * invokes in turn. The constructor creates every module through the factory and wires their
 * connections. It then binds exposed variables to VariableInput modules in the runtime context.
 * Public passes then edit the shared ModuleInstances list: they remove debug-only and unreachable
 * modules, expand built-ins, order modules by processing stage, and insert conversion, copy and
 * sample modules. Buffers, registers and constants are allocated through RuntimeContext, and
 * Serialize writes the result as a CompiledSynth element. AddModule and RemoveModule keep the
 * AudioInputs and AudioOutputs subsets in step with the main list.
 */
namespace rage.AMPCompiler
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using System.IO;

    using rage.ToolLib;
    using rage.ToolLib.Writer;

    internal class SynthGraph
    {
        /// <summary>
        /// Every module in the graph. It is sorted by ProcessingStage at the end of the constructor
        /// and by ComputeProcessingStages, and passes that add modules append them at the end.
        /// </summary>
        public readonly List<ModuleInstance> ModuleInstances;
        public readonly List<ModuleInstance> AudioOutputs;
        public readonly List<ModuleInstance> AudioInputs;
        public readonly ModuleInstanceFactory InstanceFactory;
        public readonly string Name;
        public readonly RuntimeContext RuntimeContext;

        /// <summary>
        /// Holds the largest stage depth found by ComputeProcessingStages, not a count of stages,
        /// and stays zero until that pass runs.
        /// </summary>
        int m_NumProcessingStages;

        public SynthGraph(XElement element, ModuleInstanceFactory typeLoader)
        {
            this.InstanceFactory = typeLoader;
            this.AudioInputs = new List<ModuleInstance>();
            this.AudioOutputs = new List<ModuleInstance>();
            this.RuntimeContext = new RuntimeContext();

            // A missing name attribute makes Attribute return null, so reading Value throws here.
            this.Name = element.Attribute("name").Value;

            //if there's a proper module subnode use it,
            //otherwise check if any module subnodes are actually attached directly to the root - this is for debug purposes only
            var moduleElements = element.Element("Module").Elements("Instance");
            // When the Module node has no Instance children, Module elements placed directly under
            // the root are read as module definitions instead.
            if (moduleElements.Count() == 0)
            {
                moduleElements = element.Elements("Module");
            }

            // Creation also fills AudioInputs and AudioOutputs, which is why those lists are
            // created before this call.
            this.ModuleInstances = this.CreateModuleInstances(moduleElements);
            m_NumProcessingStages = 0;

            if (element.Element("ExposedVariable") != null)
            {
                foreach (var variableElement in element.Element("ExposedVariable").Elements("Instance"))
                {
                    string key = variableElement.Element("Key").Value;
                    // ModuleId is a position in ModuleInstances, which is still in document order
                    // at this point; the stage sort below must stay after this loop or the ids
                    // would point at the wrong modules.
                    int moduleId = int.Parse(variableElement.Element("ModuleId").Value);

                    VariableInput variableInput = this.ModuleInstances[moduleId] as VariableInput;
                    if (variableInput != null)
                    {
                        // The variable takes the static value of the module's first input as its
                        // initial value and gets back the id that the runtime context assigns it.
                        variableInput.VariableId = this.RuntimeContext.InputVariables.Add(key, variableInput.Inputs[0].StaticValue);
                    }
                    else
                    {
                        throw new Exception(string.Format(@"ExposedVariable element with name {0} attached to module id {1} which is not of type VariableInput", key, moduleId));
                    }
                }
            }

            // The comparison subtracts stages, so lower stages come first; List.Sort is not
            // stable, so modules with equal stages may change relative order.
            this.ModuleInstances.Sort((x, y) => x.ProcessingStage - y.ProcessingStage);
        }

        List<ModuleInstance> CreateModuleInstances(IEnumerable<XElement> moduleElements)
        {
            var moduleInstances = new List<ModuleInstance>();
            // Instances are created in document order, which is the order ModuleId values index
            // into.
            moduleInstances.AddRange(moduleElements.Select(me => this.InstanceFactory.Create(me)));

            foreach (var instance in moduleInstances)
            {
                // A module reporting both flags lands only in AudioInputs here.
                if (instance.IsAudioInput)
                {
                    this.AudioInputs.Add(instance);
                }
                else if (instance.IsAudioOutput)
                {
                    this.AudioOutputs.Add(instance);
                }
            }

            // Wiring runs in a second loop so that every instance exists before any connection is
            // made, and each call gets the complete list to resolve against.
            foreach (var instance in moduleInstances)
            {
                instance.SetupConnections(moduleInstances);
            }

            return moduleInstances;
        }

        #region Optimization
        #region Remove built ins
        /// <summary>
        /// Each debug-only module is bypassed. Its outputs' destinations are reattached to whatever
        /// fed its first input, or take that input's static value. The modules themselves are
        /// removed only after the loop, because removing from ModuleInstances during enumeration
        /// would throw.
        /// </summary>
        public void RemoveDebugOnlyModules()
        {
            var modulesToRemove = new List<ModuleInstance>();

            foreach (var instance in this.ModuleInstances)
            {
                if (instance.DebugOnly)
                {
                    modulesToRemove.Add(instance);
                    if (instance.Inputs.Length >= 1)
                    {
                        //try and reconnect the instance via it's input
                        //some things might not be connected, but just have their default static value on their first input that's expecting
                        //to see through - this can occur on things like input wires
                        foreach (var output in instance.Outputs)
                        {
                            // A snapshot of the destinations is taken because disconnecting and
                            // reconnecting pins changes the set being walked.
                            var followingInputs = output.OutputDestinations.ToList();
                            foreach (InputPinInstance nextInput in followingInputs)
                            {
                                nextInput.Disconnect();

                                // Example: with A feeding debug module D, and D feeding B and C, B
                                // and C end up connected straight to A's output; if D's first
                                // input is unconnected with static value 0.5, B and C get 0.5
                                // instead.
                                if (instance.Inputs[0].IsConnected)
                                {
                                    nextInput.Connect(instance.Inputs[0].OtherPin);
                                }
                                else
                                {
                                    nextInput.StaticValue = instance.Inputs[0].StaticValue;
                                }
                            }    
                        }
                    }

                    // Disconnecting every input detaches the module from its upstream outputs
                    // before it is removed.
                    foreach (var input in instance.Inputs)
                    {
                        input.Disconnect();
                    }
                }
            }

            foreach (var instance in modulesToRemove)
            {
                RemoveModule(instance);
            }
        }

        /// <summary>
        /// Collects every module reachable upstream from any audio output; the rest are removed
        /// only if they agree to it through ShouldRemoveWhenDisconnected. With no audio outputs,
        /// every module is a candidate.
        /// </summary>
        public void RemoveDisconnectedModules()
        {
            var usedModules = new List<ModuleInstance>();
            foreach (var module in this.AudioOutputs)
            {
                this.CreateRecursiveModuleList(module, usedModules);
            }

            var modulesToRemove = this.ModuleInstances.Except(usedModules).ToList();
            foreach (var instance in modulesToRemove)
            {
                if (instance.ShouldRemoveWhenDisconnected())
                {
                    this.RemoveModule(instance);
                }
            }
        }

        /// <summary>
        /// Depth-first walk over connected inputs. The Contains check stops revisits, which also
        /// keeps a cycle from recursing forever; because Contains is a linear search, the walk is
        /// quadratic in the number of modules.
        /// </summary>
        private void CreateRecursiveModuleList(ModuleInstance currentNode, List<ModuleInstance> moduleList)
        {
            moduleList.Add(currentNode);
            foreach (InputPinInstance currentInput in currentNode.Inputs)
            {
                if (currentInput.IsConnected)
                {
                    if (!moduleList.Contains(currentInput.OtherPin.ParentModule))
                    {
                        this.CreateRecursiveModuleList(currentInput.OtherPin.ParentModule, moduleList);
                    }
                }
            }
        }
        #endregion
        #region Expand Built ins
        /// <summary>
        /// Iterates over a snapshot because expansion can add modules to the graph; modules added
        /// during this call are not visited until a later call, and HasExpanded stops a module from
        /// expanding twice.
        /// </summary>
        public void ExpandBuiltInImplementations()
        {
            var moduleList = ModuleInstances.ToArray();
            foreach (ModuleInstance m in moduleList)
            {
                if (!m.HasExpanded)
                {
                    m.ExpandBuiltInImplementations(this);
                    m.HasExpanded = true;
                }
            }
        }
        #endregion
        #region Compute Processing Stages
        public void ComputeProcessingStages()
        {
            // Every stage is reset to -1 first, so modules that no output reaches keep -1 after
            // the pass and sort to the front.
            this.ModuleInstances.ForEach(m => m.ProcessingStage = -1);
            this.ModuleInstances.ForEach(i => i.CheckForInfiniteRecursion(null));

            // Stages are counted outward from the audio outputs, which start at 0.
            this.AudioOutputs.ForEach(m => m.ComputeProcessingStage(0));
            this.m_NumProcessingStages = this.ModuleInstances.Max(m => m.ProcessingStage);

            // Stages are flipped against the maximum: with a maximum of 3, a module at 3 becomes
            // stage 0 and an output at 0 becomes stage 3, so upstream modules sort first. Max
            // throws on an empty module list.
            this.ModuleInstances.Where(m => m.ProcessingStage != -1)
                                .ToList()
                                .ForEach(m => m.ProcessingStage = this.m_NumProcessingStages - m.ProcessingStage);

            this.ModuleInstances.Sort((x, y) => x.ProcessingStage - y.ProcessingStage);
        }
        #endregion
        #endregion
        #region Compilation Methods

        #region Graph Traversal and Manipulation

        /// <summary>
        /// T must have a public parameterless constructor, or Activator throws. The new module goes
        /// through AddModule, so the audio input and output lists stay consistent.
        /// </summary>
        public T CreateModuleInstance<T>() where T : ModuleInstance
        {
            var instance = Activator.CreateInstance(typeof (T)) as T;
            AddModule(instance);
            return instance;
        }
        #endregion
        
        #region Resource Allocation
        public void AllocateBuffersAndRegisters()
        {
            // Modules are visited in the list's current order, which after ComputeProcessingStages
            // is ascending stage order.
            ModuleInstances.ForEach(m => m.AllocateBuffers(this.RuntimeContext));
        }

        public void AllocateConstants()
        {
            ModuleInstances.ForEach(m => m.AllocateConstants(this.RuntimeContext));
        }
        #endregion

		#region Offline Evaluation
		public void EvaluateOffline()
		{
			ModuleInstances.ForEach(m => m.EvaluateOffline());
		}
		#endregion

		#region Cleanup and Optimize
        public void FinalOptimisation()
        {
            ModuleInstances.ForEach(m => m.FinalOptimisation());
        }

        /// <summary>
        /// Any connected input that needs a specific format different from its source's format is
        /// routed through a converter. The loop walks a snapshot, so converters added here are not
        /// themselves checked.
        /// </summary>
        public void InsertConversionModules()
        {
            var currentModules = this.ModuleInstances.ToList();
            foreach (var module in currentModules)
            {
                foreach (var input in module.Inputs)
                {
                    if (input.IsConnected)
                    {
                        if ((input.InstanceFormat != PinFormat.Either) && (input.InstanceFormat != input.OtherPin.InstanceFormat))
                        {
                            ModuleInstance conversionModule;
                            // The target format picks the converter: a Normalized input gets
                            // ConvertToNormalized, and any other required format gets
                            // ConvertToSignal.
                            if (input.InstanceFormat == PinFormat.Normalized)
                            {
                                conversionModule = this.CreateModuleInstance<ConvertToNormalized>();
                            }
                            else
                            {
                                conversionModule = this.CreateModuleInstance<ConvertToSignal>();
                            }

                            //first search to see if any other modules that have the same format conversion requirement
                            //that are connected the the original signal we're trying to convert
                            bool createNewModule = true;
                            // If the same source already feeds a converter of this type, that
                            // converter's first output is reused, so several inputs needing the
                            // same conversion share one.
                            foreach (var otherInput in input.OtherPin.OutputDestinations)
                            {
                                if (otherInput.ParentModule.GetType() == conversionModule.GetType())
                                {
                                    input.Connect(otherInput.ParentModule.Outputs[0]);
                                    createNewModule = false;
                                    break;
                                }
                            }

                            if (createNewModule)
                            {
                                conversionModule.Inputs[0].Connect(input.OtherPin);
                                input.Connect(conversionModule.Outputs[0]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A dynamic output feeding more than one input gets a Copy module, so each destination
        /// reads its own output. Copy must expose at least as many outputs as there are
        /// destinations, or the indexing below throws.
        /// </summary>
        public void InsertCopyModules()
        {
            var currentModules = this.ModuleInstances.ToList();
            foreach (var module in currentModules)
            {
                foreach (var output in module.Outputs)
                {
                    var count = output.OutputDestinations.Count;
                    //only need to copy if there's more than one input attached, otherwise we can just read the output buffer
                    //only apply this to dynamic signals, static values don't take the same space etc. and can always be read 
                    if ((count > 1) && (output.State == PinState.Dynamic))
                    {
                        var copyModule = this.CreateModuleInstance<Copy>();
                        // Destinations are snapshotted because moving them onto the copy's outputs
                        // changes OutputDestinations. For example, three destinations are
                        // connected to copy outputs 0, 1 and 2.
                        var destinations = output.OutputDestinations.ToList();
                        for (var i = 0; i < count; i++)
                        {
                            var input = destinations[i];
                            input.Connect(copyModule.Outputs[i]);
                        }

                        // The copy's input is connected last, after the destinations have been
                        // moved off the original output.
                        copyModule.Inputs[0].Connect(output);

                    }
                }
            }
        }

        /// <summary>
        /// Handles two mismatches. A static-expecting input fed by a dynamic signal is routed
        /// through a SampleBuffer. A dynamic-expecting input that is unconnected or fed by a static
        /// value is routed through a HoldSample. In both cases an existing module of the same kind
        /// on the same source is reused.
        /// </summary>
        public void InsertSampleModules()
        {
            var currentModules = this.ModuleInstances.ToList();
            foreach (var module in currentModules)
            {
                foreach (var input in module.Inputs)
                {
                    //if we connect a static value into a dynamic signal need to hold that static value before we read it
                    if (input.IsConnected && module.GetInputState(input.Index) == PinState.Static && input.OtherPin.State == PinState.Dynamic)
                    {
                        //first look to see if there's another sample buffer connected to the output
                        //if so reuse that
                        SampleBuffer sbuffer = null;
                        foreach (var otherInput in input.OtherPin.OutputDestinations)
                        {
                            if (otherInput.ParentModule.GetType() == typeof(SampleBuffer))
                            {
                                sbuffer = otherInput.ParentModule as SampleBuffer;
                                break;
                            }
                        }

                        // No SampleBuffer hangs off this source yet, so a new one is created and
                        // fed from it; later inputs on the same source will find and reuse it.
                        if (sbuffer == null)
                        {
                            sbuffer = this.CreateModuleInstance<SampleBuffer>();
                            sbuffer.Inputs[0].Connect(input.OtherPin);
                        }

                        input.Disconnect();
                        input.Connect(sbuffer.Outputs[0]);
                    }
                    else if (module.GetInputState(input.Index) == PinState.Dynamic && (input.IsConnected == false || input.OtherPin.State == PinState.Static))
                    {
                        HoldSample hsample = null;
                        // OtherPin is null for an unconnected input, so there is no source to
                        // search for a shared HoldSample.
                        if (input.OtherPin != null)
                        {
                            foreach (var otherInput in input.OtherPin.OutputDestinations)
                            {
                                if (otherInput.ParentModule.GetType() == typeof(HoldSample))
                                {
                                    hsample = otherInput.ParentModule as HoldSample;
                                    break;
                                }
                            }
                        }

                        if (hsample == null)
                        {
                            //otherwise make a new one
                            hsample = this.CreateModuleInstance<HoldSample>();
                            if (input.IsConnected)
                            {
                                hsample.Inputs[0].Connect(input.OtherPin);
                                // The input is disconnected only after the HoldSample has taken
                                // over its source.
                                input.Disconnect();
                            }
                            else
                            {
                                //is a non connected input with a static value that should be a dynamic value, convert them here
                                hsample.Inputs[0].StaticValue = input.StaticValue;
                                // An unconnected input's static value and declared format move
                                // onto the new HoldSample, which then supplies them as a dynamic
                                // signal.
                                hsample.Inputs[0].InstanceFormat = input.Format;
                            }
                        }
                        input.Connect(hsample.Outputs[0]);
                    }
                }
            }
        }

        #endregion
        #endregion

        #region Debugging

        /// <summary>
        /// Writes the synth name, peak buffer and register use, audio pin buffers, variables,
        /// constants and then each module's own output to the console.
        /// </summary>
        public void DebugPrint()
        {
            Console.WriteLine("Synth: {0}", this.Name);
            Console.WriteLine("Buffers: {0}", RuntimeContext.BufferPool.PeakUsage);
            Console.WriteLine("Registers: {0}", RuntimeContext.RegisterPool.PeakUsage);

            Console.Write("Audio Inputs: ");
            // Shows the buffer on the first input of each audio input and output module.
            AudioInputs.ForEach(o => Console.Write("{0} ", o.Inputs[0].Buffer));
            Console.WriteLine();
            Console.Write("Audio Outputs: ");
            AudioOutputs.ForEach(o => Console.Write("{0} ", o.Inputs[0].Buffer));
            Console.WriteLine();

            Console.Write("Variables: ");
            this.RuntimeContext.InputVariables.Variables.ForEach(o => Console.Write("{0} ", o));
            Console.WriteLine();
            Console.WriteLine("Constants: {0}", this.RuntimeContext.ConstantAllocator.Constants.Count());
            this.RuntimeContext.ConstantAllocator.Constants.ForEach(c => Console.WriteLine("\t{0}: {1}", c, c.Value));
            Console.WriteLine();
           
            this.ModuleInstances.ForEach(m => m.DebugPrint());
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Output status is checked first, so a module reporting both flags is added only to
        /// AudioOutputs.
        /// </summary>
        void AddModule(ModuleInstance module)
        {
            ModuleInstances.Add(module);

            if (module.IsAudioOutput)
            {
                AudioOutputs.Add(module);
            }
            else if (module.IsAudioInput)
            {
                AudioInputs.Add(module);
            }
        }

        /// <summary>
        /// Only inputs are disconnected. Inputs on other modules that read this module's outputs
        /// are left untouched here, so callers such as RemoveDebugOnlyModules rewire them first.
        /// </summary>
        void RemoveModule(ModuleInstance module)
        {
            //disconnect any inputs
            foreach (var input in module.Inputs)
            {
                input.Disconnect();
            }

            ModuleInstances.Remove(module);
            AudioInputs.Remove(module);
            AudioOutputs.Remove(module);
        }

        /// <summary>
        /// Buffer and register counts are the pools' peak usage, so they reflect whatever
        /// allocation has already run.
        /// </summary>
        public XElement Serialize()
        {
            var synthElement = new XElement("CompiledSynth", new XAttribute("name", this.Name));
            synthElement.Add(new XElement("NumBuffers", RuntimeContext.BufferPool.PeakUsage));
            synthElement.Add(new XElement("NumRegisters", RuntimeContext.RegisterPool.PeakUsage));
            synthElement.Add(this.SerializeOutputs());
            synthElement.Add(this.SerializeConstants());
            synthElement.Add(this.SerializeVariables());
            synthElement.Add(this.SerializeProcess());

            return synthElement;
        }

        private XElement SerializeOutputs()
        {
            // Outputs whose first input has no buffer are skipped.
            return new XElement("Outputs", AudioOutputs.Where(o => o.Inputs[0].Buffer != null).Select(o => new XElement("Instance", new XElement("BufferId", o.Inputs[0].Buffer.BufferId))));
        }

        private XElement SerializeConstants()
        {
            // Only constants with an Index above 1 are written; for example, constants at indices
            // 0 and 1 are left out.
            return new XElement("Constants", this.RuntimeContext.ConstantAllocator.Constants.Where(c => c.Index > 1).Select(c => new XElement("Instance", new XElement("Value", c.Value))));
        }

        private XElement SerializeVariables()
        {
            return new XElement("InputVariables", this.RuntimeContext.InputVariables.Variables.Select(o => new XElement("Instance", new XElement("Name", o.Name), new XElement("InitialValue", o.InitialValue))));
        }

        private XElement SerializeProcess()
        {
            // Operations follow ModuleInstances order, which is stage order after
            // ComputeProcessingStages. Modules whose ShouldSerialize is false are left out.
            return new XElement("Operations", this.ModuleInstances.Where(m => m.ShouldSerialize).Select(m => new XElement("Instance", m.Serialize())));
        }
        #endregion
    }
}
