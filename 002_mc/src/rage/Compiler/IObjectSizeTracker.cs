namespace rage.Compiler
{
    public interface IObjectSizeTracker
    {
    }
}
