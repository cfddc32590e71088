namespace rage.AMPCompiler
{
    /// <summary>
    /// The range a pin's values are in: Normalized is 0 to 1, Signal is -1 to 1. An Either pin
    /// takes what it is given, and an Either output passes on the format of its first input.
    /// </summary>
    enum PinFormat
    {
        Normalized,
        Signal,
        Either
    }
}
