namespace ValvaVexSetup;

/// <summary>
/// An answer a player can act on, in two parts: what happened, then what to do about it.
/// </summary>
internal class PlayerFacingException : Exception
{
    public readonly string Title, Action;

    public PlayerFacingException(string title, string action)
        : base(title + " " + action)
    {
        Title = title;
        Action = action;
    }
}
