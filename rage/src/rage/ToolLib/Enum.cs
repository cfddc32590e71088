namespace rage.ToolLib
{
    public static class Enum<T> where T : struct
    {
        /// <summary>
        /// Parses a member's name without regard to case; an unknown name throws.
        /// </summary>
        public static T Parse(string value)
        {
            return (T)System.Enum.Parse(typeof(T), value, true);
        }
    }
}
