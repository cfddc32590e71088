/*
 * Rewrites sound XML so that editor-set variable fields drive parameter destinations, and clamps
 * out-of-range delay and offset values. Transform first lets the shared VariableRouter edit the
 * element, then runs SoundValidator over the same element. The router appends ".VR" to the name of
 * a plain sound that has populated variable fields, or attaches a VariableRefs block to a
 * WrapperSound that has them. VariableRouter.Generate separately builds a wrapper for each such
 * plain sound. That wrapper takes the original name and points at the ".VR" name. Both names come
 * from ComputeRoutedName, and all edits are made in place.
 */
using audProjectSettings = audAssetManagement.audProjectSettings;
using rage.ToolLib.Logging;
using System.Xml.Linq;
using rage.Transform;
using System;
using rage.Types;
using System.Linq;
using System.Collections.Generic;

namespace rage.SoundTransformer
{
    [Transform.CanTransform("Sound")]
    public class SoundTransformer : ITransformer
    {
        private ILog m_Log;
        private SoundValidator m_Validator;

        /// <summary>
        /// Must run before Transform, because Transform uses the validator created here.
        /// </summary>
        public bool Init(ILog log, params string[] args) 
        {
            m_Log = log;
            m_Validator = new SoundValidator(log, args);
           
            log.Information("SoundTransformer initialised");
            return true;
        }

        public TransformResult Transform(ILog log, XElement element)
        {
            // The result wraps the same element object, so the caller receives the in-place edits
            // made below.
            TransformResult result = new TransformResult() { Result = element };

            // Routing runs before validation, and a false result from either step drops the
            // element by returning null.
            if (!VariableRouter.Instance.Transform(element))
                return null;

            if (!m_Validator.Validate(element))
                return null;
            

            return result;
        }

        public void Shutdown()
        {
           
        }

     }


    /// <summary>
    /// Clamps bad timing values and records each change as a Warning child element appended to the
    /// sound itself.
    /// </summary>
    internal class SoundValidator
    {
        private ILog m_Log;

        public SoundValidator(ILog log, params string[] args)
        {
            m_Log = log;
        }

        public bool Validate(XElement element)
        {
            // clamp predelay variance if it's larger than the predelay
            var preDelay = element.Element("preDelay");
            // A field that is missing skips its check.
            var preDelayVariance = element.Element("preDelayVariance");
            if(preDelayVariance != null && preDelay != null)
            {
                // int.Parse throws on text that isn't an integer, so one malformed field aborts
                // the whole transform.
                var pdv = int.Parse(preDelayVariance.Value);
                var pd = int.Parse(preDelay.Value);

                // Example: preDelay 10 with preDelayVariance 25 sets the variance to 10 and adds a
                // warning.
                if(pdv > pd)
                {
                    element.Add( new XElement("Warning", "predelay variance is greater than predelay - clamping") );
                    preDelayVariance.SetValue(preDelay.Value);
                }
            }


            // clamp start offset parameters if the offset is too small and outwith the correct range
            var startOffset = element.Element("StartOffset");
            var startOffsetVar = element.Element("StartOffsetVariance");
            var startOffsetPct = element.Element("StartOffsetPercentage");
            if(startOffset != null)
            {
                int so = int.Parse(startOffset.Value);

                if(startOffsetPct != null && startOffsetPct.Value == "yes")
                {
                    // A percentage offset must lie in 0..100 inclusive; a non-percentage offset
                    // gets no range check.
                    if( so < 0 || so > 100)
                    {
                        element.Add(new XElement("Warning", "percentage start offset outwith valid range - ignoring"));
                        startOffset.Value = "0";
                        // The local value is reset too, so the variance check compares against the
                        // new offset: StartOffset 150 becomes 0, and a variance of 20 is then
                        // clamped to 0.
                        so = 0;
                    }
                }

                if(startOffsetVar != null)
                {
                    int soVar = int.Parse(startOffsetVar.Value);
                    if(soVar > so)
                    {
                        element.Add(new XElement("Warning", "Start offset variance is greater than start offset - clamping"));
                        // startOffset.Value already holds "0" here if the offset was reset above.
                        startOffsetVar.SetValue(startOffset.Value);
                    }
                }
            }


            return true;
        }
    }


    /// <summary>
    ///     This singletons handles processing of each Sound field when we need to variable route it
    /// </summary>
    internal class VariableRouter
    {
        /// <summary>
        /// Created once when the class is first used, and shared by the transformer and the
        /// generator.
        /// </summary>
        private static VariableRouter sm_Instance = new VariableRouter();

        /// <summary>
        /// Keys are the local names of editor variable elements, and values are the destinations
        /// written into VariableRefs. Dictionary.Add throws on a repeated key.
        /// </summary>
        private Dictionary<string, string> m_VariableMap;

        public static VariableRouter Instance { get { return sm_Instance; } }

        public VariableRouter()
        {
            m_VariableMap = new Dictionary<string, string>();
            m_VariableMap .Add( "VolumeVariable", "PARAM_DESTINATION_VOLUME" );
            m_VariableMap .Add( "PitchVariable", "PARAM_DESTINATION_PITCH" );
            m_VariableMap.Add("PanVariable", "PARAM_DESTINATION_PAN");
            m_VariableMap.Add("FilterCutoffVariable", "PARAM_DESTINATION_LPF");
            m_VariableMap.Add("VolumeCurveScaleVariable", "PARAM_DESTINATION_ROLLOFF");
            m_VariableMap.Add("HPFCutoffVariable", "PARAM_DESTINATION_HPF");
            m_VariableMap.Add("ElevationPanVariable", "PARAM_DESTINATION_ELEVATIONPAN");
            m_VariableMap.Add("HapticSendVariable", "PARAM_DESTINATION_HAPTICSENDLEVEL");


        }

        private IEnumerable<XElement> FindPopulatedVariables(XElement element)
        {
            // find any editor tagged variable elements which are actually populated
            return element.Elements().Where( x => (m_VariableMap.ContainsKey(x.Name.LocalName) && !String.IsNullOrEmpty(x.Value)) );
        }

        

        // This method causes all editor tagged Variable fields found within the tree to reroute their respective destination params
        public bool Transform(XElement element)
        {            
            var vars = FindPopulatedVariables(element);
            bool foundVars = vars.Any();


            // processing sound definitions which have variables
            if (element.Name != "WrapperSound" && foundVars) 
            {
                var pName  = element.Attribute("name");

                // For example "foo" becomes "foo.VR", the name that the generated wrapper's
                // SoundRef targets.
                pName.SetValue(ComputeRoutedName(pName.Value));
            }


            // we're only going to go to work on a WrapperSound if it has editor variable children, otherwise its probably an automatically generated wrapper, 
            // hence no variables and nothing to do here
            if (element.Name == "WrapperSound")
            {
                if (foundVars)
                {
                    // The variable children stay in place, and a VariableRefs block is appended
                    // after them.
                    MapWrapperVariables(element, vars);
                }      
            }

            return true;
        }

        /// <summary>
        /// The wrapper takes over the original name. The fields already belong to the original
        /// sound, so LINQ to XML adds copies and the original keeps its fields.
        /// </summary>
        private XElement CreateRouterSound(XElement originalSound, IEnumerable<XElement> variableFields)
        {
            var pName = originalSound.Attribute("name").Value;

            var wrapper = new XElement("WrapperSound", new XAttribute("name", pName));
            wrapper.Add(variableFields);
            wrapper.Add(new XElement("SoundRef", ComputeRoutedName(pName)));

            return wrapper;
        }

        /// <summary>
        /// The foreach finishes the lazy query over the wrapper's children before the list returns,
        /// so nothing is added to the wrapper while that query runs.
        /// </summary>
        private IEnumerable<XElement> FixupFieldNames(IEnumerable<XElement> variableFields)
        {
            List<XElement> fields = new List<XElement>();

            var varRefsElement = new XElement("VariableRefs");
            foreach (var vf in variableFields)
            {
                // Every key comes from FindPopulatedVariables, so this lookup finds it. Example:
                // PitchVariable "myVar" gives VR_Ref myVar with Destination
                // PARAM_DESTINATION_PITCH.
                var audParamName = m_VariableMap[vf.Name.LocalName];
                varRefsElement.Add( new XElement("Instance", 
                    new XElement("VR_Ref", vf.Value),
                    new XElement("Destination", audParamName)
                    ) );
            }
            
            fields.Add( varRefsElement );

            return fields;

        }

        private void MapWrapperVariables(XElement wrapper, IEnumerable<XElement> variableFields)
        {
            // add the variable reference block
            wrapper.Add( FixupFieldNames(variableFields) );
        }

        // This method goes through a sounds file, finds all occurrences of the editor tagged Variable fields and routes them using their wrapper/VR
        public XDocument Generate(XDocument doc)
        {
            // Expects a root named Objects. The output holds only the generated wrappers, not the
            // input sounds.
            var objs = doc.Element("Objects").Elements();

            List<XElement> result = new List<XElement>();

            foreach (var o in objs)
            {
                // we only want to add wrappers for sounds that don't have any
                if(o.Name == "WrapperSound")
                    continue;

                var variableFields = FindPopulatedVariables(o);

                if(variableFields.Any())
                {
                    result.Add(CreateRouterSound(o, variableFields));                   
                }
            }

            XElement objects = new XElement("Objects", result);

            return new XDocument(objects);
        }

        /// <summary>
        /// Transform and CreateRouterSound both use this, so the renamed sound and the wrapper's
        /// SoundRef stay in step.
        /// </summary>
        private string ComputeRoutedName(string originalName)
        {
            return originalName + ".VR";
        }
      
    }
}
