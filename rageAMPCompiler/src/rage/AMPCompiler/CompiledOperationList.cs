namespace rage.AMPCompiler
{
    /// <summary>
    /// The field type of a CompiledSynth's Operations: its name is what ties the field to
    /// AMPSerializer.
    /// </summary>
    public class CompiledOperationList
    {
    }
}
