namespace rage.Compiler
{
    public class CompiledObjectLookup
    {
    }
}
