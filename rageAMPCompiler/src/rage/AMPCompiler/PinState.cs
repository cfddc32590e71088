namespace rage.AMPCompiler
{
    /// <summary>
    /// Whether a pin carries one value (Static: a register or a constant) or a buffer of samples
    /// (Dynamic). An Either pin follows the state of the module's first input.
    /// </summary>
    enum PinState
    {
        Static,
        Dynamic,
        Either
    }
}
