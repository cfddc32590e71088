namespace rage.Fields
{
    /// <summary>
    /// A field of a type definition, as mc hands it to a serializer.
    /// </summary>
    public interface ICommonFieldDefinition
    {
    }
}
