/*
 * Tests the AMP compiler. Modules are written as Instance XML strings, each referred to by its
 * zero-based position in the Module element, and compiled through ModularSynthTransformer. The
 * resulting Operations, Outputs and Constants are then checked. Other tests build a SynthGraph
 * directly, or hand AMPSerializer a written Operations list and check the packed bytes word by
 * word.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using rage.AMPCompiler;
using rage.ToolLib.Logging;

public class SynthCompilerTests
{
    const string AudioInput = "<Instance><Type>AudioInput</Type></Instance>";

    readonly TextLog m_Log = new TextLog(new ConsoleLogWriter(), new ContextStack());

    /// <summary>
    /// Connects to output 0 of the module at position module.
    /// </summary>
    static string Wire(int module)
    {
        return "<Instance><Module>" + module + "</Module><Output>0</Output></Instance>";
    }

    static string AudioOutput(int source)
    {
        return "<Instance><Type>AudioOutput</Type><Inputs>" + Wire(source) + "</Inputs></Instance>";
    }

    // A low-pass filter (2-pole unless extra sets the mode) at 1000 Hz with resonance 1 on the
    // signal from module source.
    static string Biquad(int source, string extra = "")
    {
        return "<Instance><Type>BiquadFilter</Type>" + extra + "<Inputs>" + Wire(source) +
            "<Instance><StaticValue>1000</StaticValue></Instance><Instance><StaticValue>100</StaticValue></Instance>" +
            "<Instance><StaticValue>1</StaticValue></Instance></Inputs></Instance>";
    }

    /// <summary>
    /// Wraps the modules in one Module element of a synth named S; the ?. gives null when Transform
    /// returns null.
    /// </summary>
    XElement Compile(params string[] modules)
    {
        var synth = XElement.Parse("<ModularSynth name=\"S\"><Module>" + string.Concat(modules) + "</Module></ModularSynth>");
        return new ModularSynthTransformer().Transform(m_Log, synth)?.Result;
    }

    static XElement[] Operations(XElement compiled)
    {
        // Each Instance holds one child named for its opcode, so this returns the opcode elements
        // in program order.
        return compiled.Element("Operations").Elements("Instance").Select(i => i.Elements().First()).ToArray();
    }

    [Fact]
    public void DebugOnlyModuleIsBypassed()
    {
        // Module 1 is the filter. The test expects a single operation, the input read, and its
        // buffer is also the synth's output buffer, which shows the filter was removed and its
        // input wired straight through.
        var compiled = Compile(AudioInput, Biquad(0, "<DebugOnly>true</DebugOnly>"), AudioOutput(1));

        var read = Assert.Single(Operations(compiled));
        Assert.Equal("READ_INPUT_0", read.Name.LocalName);
        Assert.Equal((string)read.Element("Outputs").Element("Buffer").Attribute("id"),
            (string)compiled.Element("Outputs").Element("Instance").Element("BufferId"));
    }

    [Fact]
    public void StaticBiquadCoefficientsAreFoldedIntoConstants()
    {
        var compiled = Compile(AudioInput, Biquad(0), AudioOutput(1));

        var process = Operations(compiled).Single(o => o.Name.LocalName != "READ_INPUT_0");
        Assert.Equal("BiquadProcess_2Pole", process.Name.LocalName);
        // Skip(1) drops the signal buffer, leaving the five coefficient inputs, each expected to
        // be a constant id.
        string[] ids = process.Element("Inputs").Elements().Skip(1).Select(e => (string)e.Attribute("id")).ToArray();
        Assert.All(ids, id => Assert.StartsWith("C", id));
        // Constants 0 and 1 are not written, so C2 is the first one listed.
        float[] constants = compiled.Element("Constants").Elements("Instance").Select(i => (float)i.Element("Value")).ToArray();
        // Because the list starts at C2, an id such as C5 maps to constants[3].
        float[] coefficients = ids.Select(id => constants[int.Parse(id.Substring(1)) - 2]).ToArray();
        // A low-pass filter's a1 is twice its a0, and its a2 is the same constant as its a0.
        Assert.Equal(2 * coefficients[0], coefficients[1], 5);
        // Comparing ids rather than values means one constant entry serves both coefficients.
        Assert.Equal(ids[0], ids[2]);
    }

    [Fact]
    public void SourcesAreProcessedBeforeTheirReaders()
    {
        // The 4-pole filter feeds the 2-pole one, though it comes later in the file.
        var compiled = Compile(AudioOutput(1), Biquad(2), Biquad(3, "<Fields><Value>7</Value></Fields>"), AudioInput);

        // The read of module 3 comes first, then module 2, then module 1, the reverse of their
        // positions.
        Assert.Equal(new[] { "READ_INPUT_0", "BiquadProcess_4Pole", "BiquadProcess_2Pole" },
            Operations(compiled).Select(o => o.Name.LocalName));
    }

    [Fact]
    public void FeedbackLoopIsRefused()
    {
        // Modules 0 and 1 read each other, forming a cycle that output module 2 reads.
        var synth = XElement.Parse("<ModularSynth name=\"S\"><Module>" + Biquad(1) + Biquad(0) + AudioOutput(0) + "</Module></ModularSynth>");
        var graph = new SynthGraph(synth, new ModuleInstanceFactory());

        // Building the graph succeeds; only ordering it into stages throws.
        Assert.Throws<InvalidDataException>(() => graph.ComputeProcessingStages());
    }

    [Fact]
    public void SerializerPacksInstructionWords()
    {
        var operations = XElement.Parse(@"<Operations>
            <Instance><SAMPLE><Inputs><Buffer id=""1""/></Inputs><Outputs><Static id=""R3""/></Outputs></SAMPLE></Instance>
            <Instance><BiquadProcess_2Pole>
              <Inputs><Buffer id=""0""/><Static id=""C2""/><Static id=""C3""/><Static id=""C4""/><Static id=""C5""/><Static id=""C6""/></Inputs>
              <Outputs><Buffer id=""0""/></Outputs>
            </BiquadProcess_2Pole></Instance></Operations>");
        var stream = new MemoryStream();

        Assert.True(new AMPSerializer().Serialize(m_Log, new rage.ToolLib.Writer.BinaryWriter(stream, false), operations, null));

        byte[] bytes = stream.ToArray();
        // Program size (past the 12-byte header), state blocks, cost estimate (1 an instruction).
        Assert.Equal(new uint[] { 24, 1, 2 }, Enumerable.Range(0, 3).Select(i => System.BitConverter.ToUInt32(bytes, i * 4)));
        // Opcode, input count and output count; outputs; inputs, less a replacing instruction's
        // first; a stateful instruction's state offset; the end word.
        ushort[] expected =
        {
            (ushort)((int)SynthOpcodeIds.SAMPLE_BUFFER << 8 | 0x11), 0x0103, 0x0001,
            (ushort)((int)SynthOpcodeIds.BiquadProcess_2Pole << 8 | 0x61), 0x0000, 0x0202, 0x0203, 0x0204, 0x0205, 0x0206, 0x0000,
            0xFFFF
        };
        // Worked from the data: the low bytes 0x11 and 0x61 hold the input count in the high
        // nibble and the output count in the low one (SAMPLE 1 and 1, the filter 6 and 1). Operand
        // words put the kind in the high byte (0 buffer, 1 register, 2 constant), so R3 is 0x0103
        // and C2 is 0x0202. The filter's first input, buffer 0, is also its output and is left
        // out.
        Assert.Equal(expected, Enumerable.Range(0, expected.Length).Select(i => System.BitConverter.ToUInt16(bytes, 12 + i * 2)));
        // 36 bytes is the 12-byte header plus the 12 words, and those 12 words also give the 24 in
        // the header.
        Assert.Equal(36, bytes.Length);
    }

    [Fact]
    public void SerializerFindsItsSettingInAFolderWithASpace()
    {
        // The folder name has a space, and the trailing slash lets file names be appended by
        // concatenation.
        string folder = Path.Combine(Path.GetTempPath(), "AMPCompiler Tests", Path.GetRandomFileName()) + "/";
        Directory.CreateDirectory(folder);
        string assemblyPath = typeof(AMPSerializer).Assembly.Location;
        File.Copy(assemblyPath, folder + Path.GetFileName(assemblyPath));
        File.Copy(assemblyPath + ".config", folder + Path.GetFileName(assemblyPath) + ".config");
        // Loading the copy in its own load context makes its assembly location the spaced folder
        // rather than the build output.
        var assembly = new System.Runtime.Loader.AssemblyLoadContext(folder).LoadFromAssemblyPath(folder + Path.GetFileName(assemblyPath));

        // Passes when creating the copy's AMPSerializer does not throw.
        Assert.NotNull(System.Activator.CreateInstance(assembly.GetType(typeof(AMPSerializer).FullName)));
    }

    [Fact]
    public void SixteenOutputsAreRefused()
    {
        // An instruction word counts outputs in four bits.
        var copy = new XElement("COPY", new XElement("Inputs", new XElement("Buffer", new XAttribute("id", 0))),
            new XElement("Outputs", Enumerable.Range(0, 16).Select(i => new XElement("Buffer", new XAttribute("id", i)))));
        var operations = new XElement("Operations", new XElement("Instance", copy));

        // Sixteen outputs need five bits, so Serialize throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new AMPSerializer().Serialize(m_Log, new rage.ToolLib.Writer.BinaryWriter(new MemoryStream(), false), operations, null));
    }
}
