/*
 * Transform builds a SynthGraph from the element, runs its passes one after another and serialises
 * the graph it ends with. Init accepts any arguments and Shutdown does nothing.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using rage.ToolLib.Logging;
using rage.Transform;

namespace rage.AMPCompiler
{
    /// <summary>
    /// Compiles a ModularSynth into a CompiledSynth by running SynthGraph's passes in the order
    /// that each needs; a synth that fails to compile is logged and dropped.
    /// </summary>
    [CanTransform("ModularSynth")]
    public class ModularSynthTransformer : ITransformer
    {
        public bool Init(ILog log, params string[] args)
        {
            return true;
        }

        public TransformResult Transform(ILog log, XElement element)
        {
            try
            {
                SynthGraph graph = new SynthGraph(element, new ModuleInstanceFactory());
                graph.RemoveDebugOnlyModules();
                // Repeats until every module reports HasExpanded, including any module that
                // expansion adds, such as the BiquadCoefficients and BiquadProcess that
                // BiquadFilter creates.
                while (graph.ModuleInstances.Any(m => !m.HasExpanded))
                {
                    graph.ExpandBuiltInImplementations();
                }
                graph.EvaluateOffline();
                graph.RemoveDisconnectedModules();
                // These insertions come after offline evaluation and pruning, so they only see the
                // connections that remain.
                graph.InsertConversionModules();
                graph.InsertSampleModules();
                graph.InsertCopyModules();
                // Stages are computed before allocation because AllocateBuffers is meant to run in
                // processing order; constants are allocated once the connections are final.
                graph.ComputeProcessingStages();
                graph.AllocateBuffersAndRegisters();
                graph.AllocateConstants();
                graph.FinalOptimisation();

                // The graph is printed only at Diagnostic verbosity, and it goes to the console
                // instead of the log.
                if (log.Verbosity == LogVerbosity.Diagnostic)
                {
                    graph.DebugPrint();
                }
                return new TransformResult { Result = graph.Serialize() };
            }
            catch (Exception ex)
            {
                // An exception from any pass ends up here. Only its message is logged, and
                // log.Error also adds to the error count.
                log.Error("Failed to compile synth {0}: {1}", (string)element.Attribute("name"), ex.Message);
                return null;
            }
        }

        public void Shutdown()
        {
        }
    }
}
