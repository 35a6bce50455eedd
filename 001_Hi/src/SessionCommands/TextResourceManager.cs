namespace Hi.SessionCommands
{
    /// <summary>
    /// Keys of the command texts; a key is the English text that a text source translates.
    /// </summary>
    public static class TextResourceManager
    {
        public static class Keys
        {
            public static class Command
            {
                public const string list = "List";
                public const string machiningresolution = "Machining Motion Resolution";
            }
        }
    }
}
