namespace Hi.SessionCommands
{
    /// <summary>The older forms of a list that <see cref="ListCommand"/> still reads.</summary>
    public partial class ListCommand
    {
        /// <summary>XML name of the oldest list: a bare list of NC file commands.</summary>
        public static string XTag => nameof(XTag);

        /// <summary>Names the element of the older list of bare commands; nothing is kept in it.</summary>
        private List<ISessionCommand> _DepreciatedCommandList => null;
    }
}
