namespace Google.Play.Games.ProtobufUtils.Tests {

// Links the typed map as a real caller does, in the message's constructor hook.
public sealed partial class Library
{
    public TypedMapField<GameId, Game> TypedGames { get; } = new TypedMapField<GameId, Game>();

    /// <summary>
    /// Runs for parsing and Clone too, so each instance links its own Games.
    /// </summary>
    partial void OnConstruction() => this.Link(TypedGames, Games);

    // Typed maps that the tests link by hand, to see Link refuse them.
    public TypedMapField<IntGameId, Game> IntTypedGames { get; } = new TypedMapField<IntGameId, Game>();
    public TypedMapField<TwoFieldId, Game> TwoFieldTypedGames { get; } = new TypedMapField<TwoFieldId, Game>();

    /// <summary>
    /// IntGameId has an incompatible key type, and TwoFieldId has more than one field.
    /// </summary>
    internal void LinkIntTypedGames() => this.Link(IntTypedGames, Games);
    internal void LinkTwoFieldTypedGames() => this.Link(TwoFieldTypedGames, Games);
    /// <summary>
    /// OnConstruction has already linked TypedGames, so this second link must be refused.
    /// </summary>
    internal void LinkTypedGamesAgain() => this.Link(TypedGames, Games);
}

}
