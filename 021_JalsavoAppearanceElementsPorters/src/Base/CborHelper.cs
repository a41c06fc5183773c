/*
 * Recursively turns a PeterO CBOR value into plain .NET values. Absent values become null and
 * UUID-tagged byte strings become Guid. Numbers are split between double and long, and arrays and
 * maps recurse element by element. Any type not matched comes back as its simple value.
 */
using PeterO.Cbor;

namespace Jalsavo.AppearanceElements.Porters.Base;

public static class CborHelper
{
    /// <summary>
    /// Turns a CBOR item into plain values: maps become Dictionary&lt;string, object?&gt;, arrays List&lt;object?&gt;,
    /// numbers double (or long where a double would lose digits), as CborStreamReader reads them.
    /// </summary>
    public static object? ConvertToDictionary(CBORObject? cbor)
    {
        if (cbor == null || cbor.IsNull || cbor.IsUndefined)
        {
            return null;
        }

        // Tag 37 is the CBOR UUID tag. It is tested before the byte-string case so that tagged
        // UUIDs are not returned as raw bytes.
        if (cbor.HasMostOuterTag(37) && cbor.Type == CBORType.ByteString)
        {
            return cbor.ToObject<Guid>();
        }

        if (cbor.IsNumber)
        {
            var number = cbor.AsNumber();
            if (cbor.Type == CBORType.Integer && number.CanFitInInt64())
            {
                var whole = cbor.AsInt64Value();
                var d = (double)whole;
                // Example: 42 gives 42.0 back as a double. 9007199254740993 becomes
                // 9007199254740992.0, fails the round trip and stays a long. The bounds keep the
                // cast in range, since long.MaxValue rounds up to 2^63.
                return d >= -9223372036854775808.0 && d < 9223372036854775808.0 && (long)d == whole ? d : whole;
            }
            return cbor.AsDouble();
        }

        switch (cbor.Type)
        {
            case CBORType.Boolean:
                return cbor.AsBoolean();
            case CBORType.ByteString:
                return cbor.GetByteString();
            case CBORType.TextString:
                return cbor.AsString();
            case CBORType.Array:
                return cbor.Values.Select(ConvertToDictionary).ToList();
            case CBORType.Map:
                var map = new Dictionary<string, object?>();
                foreach (var key in cbor.Keys)
                {
                    // Non-text keys are named by their ToString text. If two keys yield the same
                    // string, the later one overwrites the earlier.
                    map[key.Type == CBORType.TextString ? key.AsString() : key.ToString()] = ConvertToDictionary(cbor[key]);
                }
                return map;
            default:
                return cbor.SimpleValue;
        }
    }
}
