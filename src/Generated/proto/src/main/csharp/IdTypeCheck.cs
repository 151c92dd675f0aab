using Google.Hpe.Utils;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using System;
using System.Linq;

namespace Google.Play.Games.ProtobufUtils {

/// <summary>
/// Checks whether a Message type is suitable for use as a TypedMapField ID type,
/// and returns its corresponding field type - a string or an integer type.
/// </summary>
/// <typeparam name="TId">
/// Type of the key field, which must be a Message. This field is expected to
/// contain a single field named "id", which corresponds directly with the
/// key type of the underlying MapField.
/// </typeparam>
internal static class IdTypeCheck<TId>
    where TId: class, IMessage<TId>, new()
{
    /// <summary>
    /// Runs once per TId type, and the outcome is shared by every Link call for it. A rejected type
    /// keeps only the error message and leaves the accessor null.
    /// </summary>
    static IdTypeCheck() {
        var id = new TId();
        var descriptor = id.Descriptor;
        // A message with no fields is rejected here as well.
        if (descriptor.Fields.InFieldNumberOrder().Count != 1)
            _typeCheckErrorMessage = "expecting one and only one field";
        else
        {
            var idField = descriptor.Fields.InFieldNumberOrder().Single();
            if (idField == null || idField.IsMap || idField.IsRepeated)
                _typeCheckErrorMessage = $"field {idField.Name} must be singular";
            else if (idField.FieldType != FieldType.String
                    && idField.FieldType != FieldType.Int32
                    && idField.FieldType != FieldType.Int64
                    && idField.FieldType != FieldType.Fixed32
                    && idField.FieldType != FieldType.Fixed64
                    && idField.FieldType != FieldType.SFixed32
                    && idField.FieldType != FieldType.SFixed64
                    && idField.FieldType != FieldType.SInt32
                    && idField.FieldType != FieldType.SInt64)
                _typeCheckErrorMessage =
                        $"field {idField.Name} must be string, int, or long";
            else
            {
                _idFieldAccessor = idField.Accessor;
                // The CLR type is read from the default value of a fresh TId: string gives String,
                // fixed32 gives uint, sint64 gives long. TWeakKey must equal it exactly.
                _idFieldType = idField.Accessor.GetValue(id)?.GetType();
            }
        }
    }

    private static readonly string _typeCheckErrorMessage;
    private static readonly IFieldAccessor _idFieldAccessor;
    private static readonly Type _idFieldType;

    /// <summary>
    /// A valid TId whose key type differs from TWeakKey yields null rather than an error.
    /// </summary>
    internal static IFieldAccessor GetIdFieldAccessorIfMatch<TWeakKey>()
        => Check.NotNull(_idFieldAccessor,
                        $"Invalid ID type {Namer.Name<TId>()}: {_typeCheckErrorMessage}")
            is var idFieldAccessor && _idFieldType == typeof(TWeakKey)
                    ? idFieldAccessor
                    : null;
}

}
