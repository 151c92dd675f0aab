/*
 * Exercises TypedMapField through Library: writes by GameId land in the string-keyed Games map,
 * survive parsing and cloning, and read and remove by id. The second test checks each way Link or
 * an unlinked map refuses to work.
 */
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Google.Play.Games.ProtobufUtils.Tests {

public class TypedMapFieldTests
{
    private static GameId Id(string id) => new GameId { Id = id };
    private static Game Game(string title) => new Game { Title = title };

    [Fact]
    public void TypedMapWorksOnTheMessagesOwnMapByIdKey()
    {
        var library = new Library();
        library.TypedGames.Add(Id("a"), Game("Alpha"));
        library.TypedGames[Id("b")] = Game("Beta");
        library.TypedGames.Add(new Dictionary<GameId, Game> { [Id("c")] = Game("Gamma") });

        // Games is keyed by the id's string, in insertion order.
        Assert.Equal(new[] { "a", "b", "c" }, library.Games.Keys);
        Assert.Equal("Beta", library.Games["b"].Title);
        var parsed = Library.Parser.ParseFrom(library.ToByteArray());
        Assert.Equal(library, parsed);
        // The parsed copy is read by GameId too, so its typed map is linked as well.
        Assert.Equal(Game("Gamma"), parsed.TypedGames[Id("c")]);
        var clone = library.Clone();
        Assert.True(clone.TypedGames.Remove(Id("a")));
        // Removal on the clone changes only the clone, since "a" is still found in library below.
        Assert.Equal(2, clone.Games.Count);

        Assert.True(library.TypedGames.TryGetValue(Id("a"), out var alpha));
        Assert.Equal(Game("Alpha"), alpha);
        Assert.False(library.TypedGames.TryGetValue(Id("z"), out _));
        Assert.True(library.TypedGames.ContainsKey(Id("c")));
        Assert.False(library.TypedGames.ContainsKey(Id("z")));
        ICollection<KeyValuePair<GameId, Game>> pairs = library.TypedGames;
        // As a pair collection, Contains and Remove also match the value: id "b" with the wrong
        // game is neither found nor removed.
        Assert.True(pairs.Contains(new KeyValuePair<GameId, Game>(Id("b"), Game("Beta"))));
        Assert.False(pairs.Contains(new KeyValuePair<GameId, Game>(Id("b"), Game("Alpha"))));
        Assert.False(pairs.Remove(new KeyValuePair<GameId, Game>(Id("b"), Game("Alpha"))));
        Assert.True(pairs.Remove(new KeyValuePair<GameId, Game>(Id("b"), Game("Beta"))));
        Assert.True(library.TypedGames.Remove(Id("c")));
        Assert.False(library.TypedGames.Remove(Id("c")));

        library.TypedGames.Add(Id("d"), Game("Delta"));
        Assert.Equal(2, library.TypedGames.Count);
        Assert.Equal(new[] { Id("a"), Id("d") }, library.TypedGames.Keys);
        Assert.Equal(new[] { Game("Alpha"), Game("Delta") }, library.TypedGames.Values);
        Assert.Equal(new[] { ("a", "Alpha"), ("d", "Delta") },
                library.TypedGames.Select(kvp => (kvp.Key.Id, kvp.Value.Title)));
        library.TypedGames.Clear();
        Assert.Empty(library.Games);
        // Clear empties the underlying Games; the parsed copy keeps its three entries.
        Assert.Equal(3, parsed.TypedGames.Count);
    }

    [Fact]
    public void LinkRefusesWrongCallsAndIdTypes()
    {
        var library = new Library();
        // A fresh typed map is refused as an argument error, while the refusals below are state
        // errors.
        Assert.Throws<ArgumentException>(
                () => library.Link(new TypedMapField<GameId, Game>(), library.Games));
        var incompatible = Assert.Throws<InvalidOperationException>(library.LinkIntTypedGames);
        // The message names the typed map through Namer, as TypedMapField<IntGameId, Game> rather
        // than TypedMapField`2.
        Assert.Contains("Incompatible key types between TypedMapField<IntGameId, Game>", incompatible.Message);
        Assert.Contains("expecting one and only one field",
                Assert.Throws<InvalidOperationException>(library.LinkTwoFieldTypedGames).Message);
        Assert.Contains("has already been linked",
                Assert.Throws<InvalidOperationException>(library.LinkTypedGamesAgain).Message);
        Assert.Contains("has not been set up",
                Assert.Throws<InvalidOperationException>(() => new TypedMapField<GameId, Game>().Count).Message);
    }
}

}
