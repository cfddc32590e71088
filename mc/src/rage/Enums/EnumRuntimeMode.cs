namespace rage.Enums
{
    /// <summary>
    /// The runtime a binary file is built for; a RELEASE file's name ends in ".rel".
    /// </summary>
    public enum EnumRuntimeMode
    {
        DEBUG,
        RELEASE
    }
}
