namespace rage.Compiler
{
    /// <summary>
    /// Binary and BinaryHeader write a binary file (BinaryHeader with a lookup table of the
    /// objects); Xml writes the transformed XML.
    /// </summary>
    public enum CompilationMode
    {
        Binary,
        BinaryHeader,
        Xml
    }
}
