/*
 * Checks that InvariantsSharedMemory holds exactly a message's serialized bytes, readable back
 * through its handle, and that it refuses an empty message.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using Xunit;

namespace Google.Play.Games.ProtobufUtils.Tests {

public class InvariantsSharedMemoryTests
{
    [Fact]
    public void SharedMemoryHandsOnTheSerializedMessage()
    {
        var library = new Library();
        library.TypedGames.Add(new GameId { Id = "a" }, new Game { Title = "Alpha" });
        using var shared = InvariantsSharedMemory.CreateFromProto(library);
        // The region is as long as the serialized message, so reading GetSize bytes below yields
        // the whole message.
        Assert.Equal(library.CalculateSize(), shared.GetSize());

        // As the receiving process would: here the handle is a file descriptor.
        using var stream = new FileStream(new SafeFileHandle(shared.GetHandle(), false), FileAccess.Read);
        var bytes = new byte[shared.GetSize()];
        stream.ReadExactly(bytes);
        Assert.Equal(library, Library.Parser.ParseFrom(bytes));
    }

    /// <summary>
    /// A new Library has no fields set, so it serializes to zero bytes.
    /// </summary>
    [Fact]
    public void SharedMemoryRefusesAnEmptyMessage()
        => Assert.ThrowsAny<ArgumentException>(() => InvariantsSharedMemory.CreateFromProto(new Library()));
}

}
