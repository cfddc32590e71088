/*
 * Kinds of logging context; XmlLog names a context's element after the kind.
 */
namespace rage.ToolLib.Logging
{
    public enum ContextType
    {
        Global,
        MetaDataType
    }
}
