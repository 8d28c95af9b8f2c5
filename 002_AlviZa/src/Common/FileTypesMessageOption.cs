namespace AlviZa.Common
{
    /// <summary>
    /// How the user is told when a file type is rejected.
    /// </summary>
    public enum FileTypesMessageOption
    {
        StandardMessage = 0,

        NoMessage = 1,

        CustomMessage = 2,

        // The names the login message uses for the same values.
        Default = StandardMessage,

        None = NoMessage,
    }
}
