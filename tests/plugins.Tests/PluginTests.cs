/*
 * Tests each audio plug-in on its own through the Plugins helpers. Generators get an input
 * document plus string arguments such as folder paths or flags, and transformers get a single
 * element. Results are compared as unformatted XML strings, so element order, names and text all
 * count. Names derived from hashes are built with Key, so the expected strings need no literal
 * hash values. The later tests share one log across several calls and check failures by its
 * growing ErrorCount.
 */
using System.Linq;
using System.Xml.Linq;
using rage;
using rage.CarRecordingTransformer;
using rage.DynamicMixer;
using rage.Generator;
using rage.ShorelineCompiler;
using rage.SoundTransformer;
using rage.ToolLib.Logging;
using static plugins.Tests.Plugins;

namespace plugins.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// An identity stylesheet that copies everything except Wave elements named SKIP.wav. The
        /// speech test uses it to show that the stylesheet runs before the objects are built, since
        /// SKIP.wav adds no variation there.
        /// </summary>
        private const string Xsl = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"@*|node()\"><xsl:copy><xsl:apply-templates select=\"@*|node()\"/></xsl:copy></xsl:template><xsl:template match=\"Wave[@name='SKIP.wav']\"/></xsl:stylesheet>";

        /// <summary>
        /// DisableFormatting adds no indentation, so the string matches the single-line
        /// expectations exactly.
        /// </summary>
        private static string Flat(XElement element)
        {
            return element.ToString(SaveOptions.DisableFormatting);
        }

        [Fact]
        public void CarRecordingSceneGeneratorCopiesTheScenesAndMixGroupsOfEachRecording()
        {
            string scripts = Folder();
            // A persistent scene and a patch group as Instance children; both scenes use the recording's one mix group.
            Write(scripts, "car.xml", "<Objects><CarRecordingAudioSettings name=\"car1\"><Event><OneShotScene>Chase</OneShotScene></Event><PersistentMixerScenes><Instance><Scene>Radio</Scene></Instance></PersistentMixerScenes></CarRecordingAudioSettings></Objects>");
            // The expected output renames each scene and mix group with the car1_ prefix and
            // copies the Patch unchanged. Both the plain and the Instance-wrapped PatchGroup are
            // rewritten. Although both scenes name MG, the MixGroup copy appears only once, right
            // after the first scene.
            XDocument output = Generate(new CarRecordingSceneGenerator(), Log(), "<Objects><MixerScene name=\"Chase\"><PatchGroup><Patch>P</Patch><MixGroup>MG</MixGroup></PatchGroup></MixerScene><MixerScene name=\"Radio\"><PatchGroup><Instance><MixGroup>MG</MixGroup></Instance></PatchGroup></MixerScene><MixGroup name=\"MG\" /></Objects>", scripts);
            Assert.Equal("<Objects><MixerScene name=\"car1_Chase\"><PatchGroup><Patch>P</Patch><MixGroup>car1_MG</MixGroup></PatchGroup></MixerScene><MixGroup name=\"car1_MG\" />"
                + "<MixerScene name=\"car1_Radio\"><PatchGroup><Instance><MixGroup>car1_MG</MixGroup></Instance></PatchGroup></MixerScene></Objects>", Flat(output.Root));
        }

        [Fact]
        public void MixGroupCategoryGeneratorMapsTheCategoriesOfAMixGroupsPatches()
        {
            string folder = Folder();
            // The category tree is BASE with child A, and A with children B and C.
            string categories = Write(folder, "Categories.xml", "<Categories><Category name=\"BASE\"><CategoryRef>A</CategoryRef></Category><Category name=\"A\"><CategoryRef>B</CategoryRef><CategoryRef>C</CategoryRef></Category><Category name=\"B\"/><Category name=\"C\"/></Categories>");
            XDocument output = Generate(new MixGroupCategoryGenerator(), Log(), "<Objects><MixGroup name=\"MG\"/><MixerScene name=\"S\"><PatchGroup><Instance><Patch>P</Patch><MixGroup>MG</MixGroup></Instance></PatchGroup></MixerScene><MixerPatch name=\"P\"><MixCategories><Instance><Name>A</Name></Instance><Instance><Name>C</Name></Instance></MixCategories></MixerPatch></Objects>", categories);
            // Only the patch's categories A and C get entries, each with its parent: BASE for A, A
            // for C. B is left out, and the map takes the mix group's name plus _MAP.
            Assert.Equal("<Objects><MixGroupCategoryMap name=\"MG_MAP\"><Entry><CategoryHash>A</CategoryHash><ParentHash>BASE</ParentHash></Entry><Entry><CategoryHash>C</CategoryHash><ParentHash>A</ParentHash></Entry></MixGroupCategoryMap></Objects>", Flat(output.Root));
        }

        [Fact]
        public void CarRecordingTransformerPrefixesScenesAndAddsTheMixGroup()
        {
            string mixer = Folder();
            Write(mixer, "scenes.xml", "<Objects><MixerScene name=\"Chase\"><PatchGroup><MixGroup>X</MixGroup></PatchGroup></MixerScene></Objects>");
            XElement result = Transform(new CarRecordingTransformer(), "<CarRecordingAudioSettings name=\"car1\"><Event><OneShotScene>Chase</OneShotScene></Event></CarRecordingAudioSettings>", mixer);
            // The added Mixgroup is car1_MG even though the scene names X, so the value follows
            // the recording's name rather than the scene's contents.
            Assert.Equal("<CarRecordingAudioSettings name=\"car1\"><Event><OneShotScene>car1_Chase</OneShotScene></Event><Mixgroup>car1_MG</Mixgroup></CarRecordingAudioSettings>", Flat(result));
        }

        [Fact]
        public void DoorAudioSettingsLinkGeneratorLinksEachGeneratedDoorSetting()
        {
            // Only D_DOOR1 gets a link; OTHER produces nothing. The link's name is DASL_ plus the
            // eight-digit hex Key of DOOR1, the name without D_, and that stripped name is also
            // its folder.
            XDocument output = Generate(new DoorAudioSettingsLinkGenerator(), Log(), "<Objects><DoorAudioSettings name=\"D_DOOR1\"/><DoorAudioSettings name=\"OTHER\"/></Objects>");
            Assert.Equal($"<Objects><DoorAudioSettingsLink name=\"DASL_{Key("DOOR1"):X8}\" folder=\"DOOR1\"><DoorAudioSettings>D_DOOR1</DoorAudioSettings></DoorAudioSettingsLink></Objects>", Flat(output.Root));
        }

        [Fact]
        public void ShorelineTransformerFindsAPointInEachQuad()
        {
            XElement result = Transform(new ShorelineTransformer(), "<ShoreLinePoolAudioSettings name=\"pool\"><ShoreLinePoints><Instance><X>9</X><Y>1</Y><Z>4</Z></Instance><Instance><X>1</X><Y>1</Y></Instance><Instance><X>9</X><Y>19</Y></Instance><Instance><X>1</X><Y>19</Y></Instance></ShoreLinePoints><FirstQuadIndex>-1</FirstQuadIndex><SecondQuadIndex>-1</SecondQuadIndex><ThirdQuadIndex>-1</ThirdQuadIndex><FourthQuadIndex>-1</FourthQuadIndex></ShoreLinePoolAudioSettings>");
            // Skip(1) passes over ShoreLinePoints, leaving the four quad indices. Each -1 becomes
            // a point index: 1 0 2 3 for the points (9,1), (1,1), (9,19) and (1,19).
            Assert.Equal("1 0 2 3", string.Join(" ", result.Elements().Skip(1).Select(index => index.Value)));
        }

        [Fact]
        public void VariableRouterGeneratorWrapsARoutedSoundAndSoundTransformerRoutesAndClampsIt()
        {
            // preDelayVariance 80 is above preDelay 50, so it is clamped to 50. StartOffset 150 is
            // out of range as a percentage, so it is reset to 0. Its variance of 25 then exceeds 0
            // and is clamped to 0, which is why that warning comes last.
            string sound = "<SimpleSound name=\"S\"><VolumeVariable>v1</VolumeVariable><preDelay>50</preDelay><preDelayVariance>80</preDelayVariance><StartOffset>150</StartOffset><StartOffsetVariance>25</StartOffsetVariance><StartOffsetPercentage>yes</StartOffsetPercentage></SimpleSound>";
            XDocument output = Generate(new VariableRouterGenerator(), Log(), "<Objects>" + sound + "</Objects>");
            // The wrapper keeps only the VolumeVariable and refers to the routed copy S.VR. The
            // delay and offset fields stay on the routed sound.
            Assert.Equal("<Objects><WrapperSound name=\"S\"><VolumeVariable>v1</VolumeVariable><SoundRef>S.VR</SoundRef></WrapperSound></Objects>", Flat(output.Root));

            XElement wrapper = Transform(new SoundTransformer(), Flat(output.Root.Element("WrapperSound")));
            // The wrapper's VolumeVariable v1 becomes a VariableRefs instance whose destination is
            // PARAM_DESTINATION_VOLUME.
            Assert.Equal("<VariableRefs><Instance><VR_Ref>v1</VR_Ref><Destination>PARAM_DESTINATION_VOLUME</Destination></Instance></VariableRefs>", Flat(wrapper.Element("VariableRefs")));
            // Transforming the original sound renames it to S.VR and applies the clamps described
            // above.
            XElement routed = Transform(new SoundTransformer(), sound);
            Assert.Equal("<SimpleSound name=\"S.VR\"><VolumeVariable>v1</VolumeVariable><preDelay>50</preDelay><preDelayVariance>50</preDelayVariance><StartOffset>0</StartOffset><StartOffsetVariance>0</StartOffsetVariance><StartOffsetPercentage>yes</StartOffsetPercentage>"
                + "<Warning>predelay variance is greater than predelay - clamping</Warning><Warning>percentage start offset outwith valid range - ignoring</Warning><Warning>Start offset variance is greater than start offset - clamping</Warning></SimpleSound>", Flat(routed));
        }

        [Fact]
        public void SpeechExclusionGeneratorMasksTheNotForGirlsVariationsOfAVoiceContext()
        {
            // CTX_3.WAV and CTX_1 are tagged notForGirls and CTX_2 is not, so variations 1 and 3
            // set bits 0 and 2, giving a mask of 5. The extension does not stop the number from
            // being read. The mask's name is NFG_ plus the hex of Key(V) xor Key(CTX).
            XDocument output = Generate(new SpeechExclusionGenerator(), Log(), "<BuiltWaves><Pack name=\"P\"><Bank name=\"B\"><Tag name=\"voice\" value=\"V\"/><Wave builtName=\"CTX_3.WAV\"><Tag name=\"notForGirls\"/></Wave><Wave builtName=\"CTX_1\"><Tag name=\"notForGirls\"/></Wave><Wave builtName=\"CTX_2\"/></Bank></Pack></BuiltWaves>");
            Assert.Equal($"<Objects><VoiceContextVariationMask name=\"NFG_{Key("V") ^ Key("CTX"):X8}\"><variationMask>5</variationMask></VoiceContextVariationMask></Objects>", Flat(output.Root));
        }

        [Fact]
        public void SpeechGeneratorBuildsTheVoiceObjectsAfterItsXslAndDumpsThem()
        {
            string folder = Folder();
            string dump = folder + "Dump.xml";
            // After the stylesheet removes SKIP.wav, CTX has 2 variations. The group lists 3 from
            // the wave, then 4 from the bank, and the pack's 9 is absent. Bank C adds only a pain
            // tag, which becomes the low byte of Key(PAIN_X). The dump file must hold the same XML
            // as the returned document.
            XDocument output = Generate(new SpeechGenerator(), Log(), "<RawContent><Pack name=\"P\"><Tag name=\"variationData\" value=\"9\"/><Bank name=\"B\"><Tag name=\"voice\" value=\"V\"/><Tag name=\"variationData\" value=\"4\"/><Wave name=\"CTX_1.wav\"><Tag name=\"variationData\" value=\"3\"/></Wave><Wave name=\"CTX_2.wav\"/><Wave name=\"SKIP.wav\"/></Bank><Bank name=\"C\"><Tag name=\"voice\" value=\"V\"/><Tag name=\"pain\" value=\"PAIN_X\"/></Bank></Pack></RawContent>", Write(folder, "Speech.xsl", Xsl), dump);
            // The context name is hex with no zero padding, unlike the X8 names elsewhere.
            string context = $"{Key("V") ^ Key("CTX"):X}";
            Assert.Equal("<Objects><VariationGroupInfoData name=\"V_CTX_0\"><VariationData><val>3</val></VariationData><VariationData><val>4</val></VariationData></VariationGroupInfoData>"
                + $"<VoiceContextInfo name=\"{context}\"><Description>V - CTX</Description><numVariations>2</numVariations><bankNameTableIndex>0</bankNameTableIndex></VoiceContextInfo>"
                + $"<VoiceContextInfoVarGroupData name=\"{context}_VD\"><ref>V_CTX_0</ref></VoiceContextInfoVarGroupData>"
                + $"<Voice name=\"V\"><painType>{Key("PAIN_X") & 0xff}</painType></Voice><BankNameTable name=\"0\"><bankName>P\\B</bankName></BankNameTable></Objects>", Flat(output.Root));
            Assert.Equal(Flat(output.Root), Flat(XDocument.Load(dump).Root));
        }

        [Fact]
        public void RadioTrackIdGeneratorWritesTextIdsAndBeatsUnlessTurnedOff()
        {
            // The markers are out of time order, and the expected output sorts them by OffsetMs
            // (100, then 200). The duplicate BEAT:1 at 50 appears once. The empty TRACKID: and
            // BEAT: values each produce a Warning element, and names are RTT_ or RTB_ plus the Key
            // of RADIO_T1.
            string input = "<BuiltWaves><Pack name=\"RADIO\"><Bank name=\"T1\"><Wave name=\"W\"><Marker timeMs=\"200\">TRACKID:7</Marker><Marker timeMs=\"100\">TRACKID:5</Marker><Marker timeMs=\"50\">BEAT:1</Marker><Marker timeMs=\"50\">BEAT:1</Marker><Marker timeMs=\"60\">BEAT:</Marker><Marker timeMs=\"70\">TRACKID:</Marker></Wave></Bank></Pack></BuiltWaves>";
            string textIds = $"<Warning>Invalid track id marker: RADIO_T1 (TRACKID:)</Warning><RadioTrackTextIds name=\"RTT_{Key("RADIO_T1"):X8}\" folder=\"RADIO_T1\"><TextId><OffsetMs>100</OffsetMs><TextId>5</TextId></TextId><TextId><OffsetMs>200</OffsetMs><TextId>7</TextId></TextId></RadioTrackTextIds>";
            string beats = $"<Warning>Invalid beat marker: RADIO_T1 (BEAT:)</Warning><RadioTrackTextIds name=\"RTB_{Key("RADIO_T1"):X8}\" folder=\"RADIO_T1\"><TextId><OffsetMs>50</OffsetMs><TextId>1</TextId></TextId></RadioTrackTextIds>";
            Assert.Equal("<Objects>" + textIds + beats + "</Objects>", Flat(Generate(new RadioTrackIdGenerator(), Log(), input).Root));
            // notext drops the text ids together with their warning, and nobeats drops the beats
            // in the same way.
            Assert.Equal("<Objects>" + beats + "</Objects>", Flat(Generate(new RadioTrackIdGenerator(), Log(), input, "notext").Root));
            Assert.Equal("<Objects>" + textIds + "</Objects>", Flat(Generate(new RadioTrackIdGenerator(), Log(), input, "nobeats").Root));
        }

        [Fact]
        public void InitFailsWithoutItsArgumentOrWhereItsPathIsMissing()
        {
            // One log is shared, so ErrorCount adds up. Each of the six Init calls, whether
            // without its path argument or with a folder that does not exist, returns false and
            // logs one error.
            ILog log = Log();
            string missing = Folder() + "missing";
            Assert.False(new CarRecordingTransformer().Init(log));
            Assert.False(new CarRecordingTransformer().Init(log, missing));
            Assert.False(new CarRecordingSceneGenerator().Init(log, null, null, null));
            Assert.False(new CarRecordingSceneGenerator().Init(log, null, null, null, missing));
            Assert.False(new MixGroupCategoryGenerator().Init(log, null, null, null));
            Assert.False(new MixGroupCategoryGenerator().Init(log, null, null, null, missing));
            Assert.Equal(6, log.ErrorCount);
        }

        [Fact]
        public void MixGroupCategoryGeneratorGivesNullForDuplicatePatches()
        {
            ILog log = Log();
            string categories = Write(Folder(), "Categories.xml", "<Categories><Category name=\"BASE\"/></Categories>");
            // Two MixerPatch elements named P make Generate return null and log two errors.
            Assert.Null(Generate(new MixGroupCategoryGenerator(), log, "<Objects><MixerPatch name=\"P\"><MixCategories/></MixerPatch><MixerPatch name=\"P\"/></Objects>", categories));
            Assert.Equal(2, log.ErrorCount);
        }

        [Fact]
        public void SpeechGeneratorRefusesABadVariationNumberMismatchedPainTagsOrAContextSplitAcrossBanks()
        {
            ILog log = Log();
            // CTX_X has no numeric variation, so the result is null and two errors are logged. The
            // next case adds two more for the two different pain tags on one voice.
            Assert.Null(Generate(new SpeechGenerator(), log, "<RawContent><Pack name=\"P\"><Bank name=\"B\"><Tag name=\"voice\" value=\"V\"/><Wave name=\"CTX_X.wav\"/></Bank></Pack></RawContent>"));
            Assert.Equal(2, log.ErrorCount);
            Assert.Null(Generate(new SpeechGenerator(), log, "<RawContent><Pack name=\"P\"><Bank name=\"A\"><Tag name=\"voice\" value=\"V\"/><Tag name=\"pain\" value=\"PAIN_A\"/></Bank><Bank name=\"B\"><Tag name=\"voice\" value=\"V\"/><Tag name=\"pain\" value=\"PAIN_B\"/></Bank></Pack></RawContent>"));
            Assert.Equal(4, log.ErrorCount);
            // Each bank's waves keep their own bank index, and the clash of the two contexts is an error.
            XDocument split = Generate(new SpeechGenerator(), log, "<RawContent><Pack name=\"P\"><Bank name=\"A\"><Tag name=\"voice\" value=\"V\"/><Wave name=\"CTX_1.wav\"/></Bank><Bank name=\"B\"><Tag name=\"voice\" value=\"V\"/><Wave name=\"CTX_2.wav\"/></Bank></Pack></RawContent>");
            // Context CTX split across banks A and B adds just one error yet still returns a
            // document, in which each VoiceContextInfo keeps its own bank index, 0 and 1.
            Assert.Equal(5, log.ErrorCount);
            Assert.Equal("0 1", string.Join(" ", split.Root.Elements("VoiceContextInfo").Select(info => info.Element("bankNameTableIndex").Value)));
        }
    }
}
