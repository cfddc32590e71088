namespace rage.Compiler
{
    public class ObjectSizeTracker : IObjectSizeTracker
    {
    }
}
