/*
 * Fills a Catalog from key=value arguments through its typed map, prints it, then copies the
 * serialized message into shared memory and parses it back from the handle. Returns 0 on success,
 * or prints the error and returns 1 if a step in the try throws.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;

namespace Google.Play.Games.ProtobufUtils.Example {

public sealed partial class Catalog
{
    public TypedMapField<EntryId, Entry> TypedEntries { get; } = new TypedMapField<EntryId, Entry>();

    partial void OnConstruction() => this.Link(TypedEntries, Entries);
}

public static class Program
{
    // Usage: dotnet run --project example -- a=Alpha b=Beta
    public static int Main(string[] args)
    {
        var catalog = new Catalog();
        foreach (var arg in args)
        {
            // A limit of 2 keeps later '=' signs in the value: 'a=b=c' gives id 'a' and value
            // 'b=c'.
            var parts = arg.Split('=', 2);
            catalog.TypedEntries[new EntryId { Id = parts[0] }] = new Entry { Value = parts[1] };
        }
        foreach (var (id, entry) in catalog.TypedEntries)
            Console.WriteLine($"{id} => {entry}");
        Console.WriteLine($"message: {catalog}");

        try
        {
            // With no arguments the message is empty, and an empty message is refused here (as the
            // tests show), so Main returns 1.
            using var shared = InvariantsSharedMemory.CreateFromProto(catalog);
            Console.WriteLine($"shared memory size: {shared.GetSize()}");
            // As the receiving process would: here the handle is a file descriptor.
            using var stream = new FileStream(new SafeFileHandle(shared.GetHandle(), false), FileAccess.Read);
            var bytes = new byte[shared.GetSize()];
            stream.ReadExactly(bytes);
            Console.WriteLine($"read back: {Catalog.Parser.ParseFrom(bytes)}");
            return 0;
        }
        catch (Exception exc)
        {
            Console.WriteLine(exc.Message);
            return 1;
        }
    }
}

}
