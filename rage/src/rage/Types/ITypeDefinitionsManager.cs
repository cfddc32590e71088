namespace rage.Types
{
    /// <summary>
    /// The type definitions of the metadata type being compiled, as mc hands them to generators.
    /// </summary>
    public interface ITypeDefinitionsManager
    {
    }
}
