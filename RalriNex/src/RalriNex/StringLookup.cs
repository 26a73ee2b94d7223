namespace RalriNex
{
    /// <summary>
    /// The code's hidden string table. The strings stay hidden: Get gives back the id itself as
    /// text and decodes nothing, so whatever is built from these ids does not resolve.
    /// </summary>
    public static class StringLookup
    {
        public static string Get(int id)
        {
            return id.ToString();
        }
    }
}
