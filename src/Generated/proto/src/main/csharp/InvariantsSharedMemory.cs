using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Protobuf;
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using static System.FormattableString;
namespace Google.Play.Games.ProtobufUtils {

/// <summary>
/// Container for a Protobuf Message, marshalled into shared memory.
/// </summary>
public sealed class InvariantsSharedMemory : IDisposable
{
    private static readonly Logger _log = Logger.ForEnclosingType();

    private readonly MemoryMappedFile _memoryMappedFile;
    /// <summary>
    /// Serialized message length. The mapped view can be larger, so readers use this rather than
    /// the view capacity.
    /// </summary>
    private readonly int _invariantsProtoByteSize;

    private InvariantsSharedMemory(MemoryMappedFile memoryMappedFile, int invariantsProtoByteSize)
    {
        _memoryMappedFile = Require.NotNull(memoryMappedFile);
        _invariantsProtoByteSize = invariantsProtoByteSize;
    }

    /// <summary>
    /// Dispose the memory-mapped file.
    /// This will close handles, and in some cases will be neccessary to succesfully
    /// allow the process to complete.
    /// </summary>
    public void Dispose()
        => _memoryMappedFile.Dispose();

    /// <summary>
    /// Retrieve the safe memory-mapped file handle's memory handle address as a nint type.
    /// Note that during populate and read, the ReadWrite view accessor is retrieved
    /// independently, and does not impact reference counts on the handle.
    /// In other words, you may need to ensure there are no references held by other processes.
    /// </summary>
    /// <returns>
    /// The memory address of a handle to memory allocated for this purpose, to be
    /// passed into the target process to be accessed.
    /// </returns>
    public nint GetHandle()
        => _memoryMappedFile.SafeMemoryMappedFileHandle.DangerousGetHandle();

    /// <summary>
    /// Get the memory size of the object serialized into shared memory.
    /// </summary>
    /// <returns>
    /// Size of memory allocated for use by shared memory.
    /// </returns>
    public int GetSize() => _invariantsProtoByteSize;

    /// <summary>
    /// Populate shared memory with the serialized bytes of a Protobuf Message,
    /// so that the resulting handle and size can be marshalled to the target process.
    /// </summary>
    /// <param name="invariants">Message to be populated into memory.</param>
    /// <returns>
    /// An InvariantsSharedMemory instance.
    /// Note that the caller is responsible to call Dispose once the Message is
    /// no longer needed (which may happen after it is returned).
    /// </returns>
    public static InvariantsSharedMemory CreateFromProto(IMessage invariants)
    {
        try
        {
            // Unnamed mapping sized to the serialized message, with an inheritable handle so a
            // child process can be given it. CreateNew rejects a zero capacity, so an empty
            // message ends in the outer catch.
            var memoryMappedFile = MemoryMappedFile.CreateNew(
                    null,
                    invariants.CalculateSize(),
                    MemoryMappedFileAccess.ReadWrite,
                    MemoryMappedFileOptions.None,
                    HandleInheritability.Inheritable);


            // On any write failure the mapping is disposed before rethrowing, and the outer catch
            // then logs the same exception a second time.
            try
            {
                var invariantsBytes = invariants.ToByteArray();
                using var accessor = memoryMappedFile.CreateViewStream();

                var invariantsBytesSize = invariantsBytes.Length;
                var invariantsCapacity = (int)accessor.Capacity;
                _log.Info($"writing {invariantsBytesSize} bytes to memory with capacity: {invariantsCapacity}");

                // Write the message
                Array.Resize(ref invariantsBytes, invariantsCapacity);
                // The array was padded with zeros to the view capacity, so the whole view is
                // written. For example, a 100-byte message in a 4096-byte view writes 100 bytes,
                // then 3996 zeros.
                accessor.Write(invariantsBytes, 0, invariantsBytes.Length);

                // Ownership of the mapping passes to the returned instance only here, and the
                // caller must Dispose it.
                return new InvariantsSharedMemory(
                            memoryMappedFile, invariants.CalculateSize());
            }
            catch (Exception exc)
            {
                memoryMappedFile.Dispose();
                _log.Error($"error writing invariants to shared memory: {exc}");
                throw;
            }
        }
        catch (Exception exc)
        {
            _log.Error($"error creating shared memory for invariants: {exc}");
            throw;
        }
    }
}

}
