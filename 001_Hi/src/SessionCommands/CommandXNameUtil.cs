namespace Hi.SessionCommands
{
    /// <summary>
    /// XML names of command elements.
    /// </summary>
    public static class CommandXNameUtil
    {
        /// <summary>The XML name of a command or field is its own name.</summary>
        public static string GetCommandXName(this string name) => name;
    }
}
