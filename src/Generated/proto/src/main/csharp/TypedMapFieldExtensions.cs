using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Google.Hpe.Utils;

namespace Google.Play.Games.ProtobufUtils
{


/// <summary>
/// Extensions linking typed map fields to the map fields of their containing messages.
/// </summary>
public static class TypedMapFieldExtensions
{
    /// <summary>
    /// Extension that populates a <c>TypedMapField</c> declared within a Message, giving it a
    /// mechanism for accessing the underlying <c>MapField</c>, since static initializers are
    /// generally unable to be used for this purpose.
    /// </summary>
    /// <param name="containerMessage">
    /// Instance of the message that contains the <paramref name="typedMapField"/> and
    /// <paramref name="mapField"/>.
    /// </param>
    /// <param name="typedMapField">
    /// Reference to a previously declared <c>TypedMapField</c> to be populated.
    /// </param>
    /// <param name="mapField">
    /// Reference to the underlying message <c>MapField</c> being exposed through the
    /// <c>TypedMapField</c>.
    /// </param>
    /// <param name="containerMessageArgExpr">
    /// For construction, must be referenced as the literal <c>this</c>.
    /// Only used for validation within this method body.
    /// </param>
    /// <param name="typedMapFieldArgExpr">
    /// For construction, must be referenced as the containing message's <c>TypedMapField</c> property name.
    /// Only used for validation within this method body.
    /// </param>
    /// <param name="mapFieldArgExpr">
    /// For construction, must be referenced as the underlying message's <c>MapField</c> property name.
    /// Only used for validation within this method body.
    /// </param>
    /// <typeparam name="TMessage">
    /// Containing message type. Must be a Protobuf <c>IMessage</c>.
    /// </typeparam>
    /// <typeparam name="TId">
    /// Type of the key field, which must be a Message. This field is expected to
    /// contain a single field named "id", which corresponds directly with the
    /// key type of the underlying MapField.
    /// </typeparam>
    /// <typeparam name="TWeakKey">
    /// Weakly-typed key type of the underlying MapField.
    /// Must match the type of TId.id if TId.id is a message-like.
    /// </typeparam>
    /// <typeparam name="TValue">
    /// Type used for values stored in the MapField.
    /// </typeparam>
    public static void Link<TMessage, TId, TWeakKey, TValue>(
        this TMessage containerMessage,
        TypedMapField<TId, TValue> typedMapField,
        MapField<TWeakKey, TValue> mapField,
        [CallerArgumentExpression(nameof(containerMessage))] string containerMessageArgExpr = null,
        [CallerArgumentExpression(nameof(typedMapField))] string typedMapFieldArgExpr = null,
        [CallerArgumentExpression(nameof(mapField))] string mapFieldArgExpr = null)
        where TMessage: class, IMessage<TMessage>
        where TId: class, IMessage<TId>, new()
    {
        // Every argument is checked before anything is linked. The final assignment to
        // typedMapField.MapField fails if it was already linked, so Link succeeds at most once per
        // TypedMapField.
        _ = Require.NotNull(containerMessage);
        // CallerArgumentExpression captures the call-site text, so the receiver must be written
        // literally as this. For example, this.Link(Scores, ScoresMap) passes and msg.Link(...)
        // fails.
        Require.True(containerMessageArgExpr == "this",
                $"Illegal call; {nameof(containerMessage)} must be" +
                $" referenced with \"this\"");
        _ = Require.NotNull(typedMapField);
        // LooksLikeProperty accepts an uppercase ASCII first letter followed by letters, digits or
        // underscores. Scores and Map2_a pass, while scores, _scores and this.Scores fail.
        Require.True(typedMapFieldArgExpr.LooksLikeProperty(),
                $"Illegal call; {nameof(typedMapField)} must be referenced" +
                $" with a bare property identifier");
        _ = Require.NotNull(mapField);
        // The map name must pass the same check, since it also forms the constant's name below.
        Require.True(mapFieldArgExpr.LooksLikeProperty(),
                $"Illegal call; {nameof(mapField)} must be referenced" +
                $" with a bare property identifier");

        // Use the property name to look up the matching field number in the parent message's type info.
        // Complicated, but perhaps safer than using e.g. descriptor order and assuming it matches the property order.
        var mapFieldNumberConst = $"{mapFieldArgExpr}FieldNumber";
        // Generated protobuf classes expose a public const int per field, named after the
        // property. A mapField of Scores is looked up as ScoresFieldNumber, on TMessage itself and
        // not its base types.
        var mapFieldNumberRefl = Require.NotNull(
                typeof(TMessage).GetField(
                    mapFieldNumberConst,
                        System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.Static |
                            // Do not attempt to retrieve from base classes.
                            System.Reflection.BindingFlags.DeclaredOnly),
                $"Unable to locate" +
                $" {Namer.Name<TMessage>()}.{mapFieldNumberConst}");

        // The number then selects the descriptor. The map must be the very object its accessor
        // returns, and the comparison is by reference, so an equal copy or another message's map
        // fails. Last, IdTypeCheck must confirm that TId's id field type equals TWeakKey.
        int mapFieldNumber;
        try
        {
            // Get the field number from the constant field.
            mapFieldNumber = (int)mapFieldNumberRefl.GetValue(null);
        }
        catch (Exception exc)
        {
            // A constant that is not an int fails the unboxing cast. It is rethrown as an
            // ArgumentException against mapField, keeping only the original message.
            throw new ArgumentException(
                $"Unable to read {Namer.Name<TMessage>()}.{mapFieldNumberConst}" +
                $": {exc.Message}", nameof(mapField));
        }

        // Use the field number to get a field descriptor and accessor pair.
        var mapFieldAccessor = Require.NotNull(
                containerMessage.Descriptor.FindFieldByNumber(mapFieldNumber),
                    $"Unable to locate field descriptor of" +
                    $" {Namer.Name<TMessage>()}.{mapFieldArgExpr}").Accessor;

        // Use the field accessor to ensure the provided field matches.
        Require.True((object)mapField == mapFieldAccessor.GetValue(containerMessage),
                $"{Namer.Name<TMessage>()}.{mapFieldArgExpr} read from field" +
                $" accessor is unexpectedly not the same as provided");

        // NOTE: We're going to skip descriptor checks on the key and value
        // fields aside from the matching type check below.
        // This also may allow for some flexibility in the future if it were
        // necessary - for instance it is already possible to provide
        // a key with explicitly zeroed out required fields, and those would
        // escape the validation here.

        // TId is expected to be a typed wrapper around singular field type with a required field.
        // Get this identifier, and check it against our weak key type.
        var idFieldAccessor = Check.NotNull(
            IdTypeCheck<TId>.GetIdFieldAccessorIfMatch<TWeakKey>(),
                    $"Incompatible key types between {Namer.Name(typedMapField.GetType())}" +
                    $" and {Namer.Name(mapField.GetType())}");

        // Link the message instance and field accessor to the typed map field handle,
        // which will wrap all operations and use the representations described here.
        typedMapField.MapField =
            new MapFieldWrapper<TId, TWeakKey, TValue>(
                    containerMessage, mapFieldAccessor, idFieldAccessor);
    }

    /// <summary>
    /// Simple check to pretty loosely validate that the string in question appears to be a
    /// bare identifier appropriate for a standard C#-style property.
    /// Does not perform any reflection to actually check that a property exists.
    /// </summary>
    private static bool LooksLikeProperty(this string expr)
        => !string.IsNullOrEmpty(expr) && expr.Select((c, i) => (c >= 'A' && c <= 'Z')
            || (i > 0 && ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')))
            .All(pass => pass);
}

}
