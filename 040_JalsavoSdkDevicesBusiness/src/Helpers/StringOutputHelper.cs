/*
 * Joins operation parameters into one line. For example, keys a and b with values 1 and 2 give "a:
 * 1, b: 2", and an empty sequence gives an empty string.
 */
using Jalsavo.Sdk.Devices.Business.Entities;

namespace Jalsavo.Sdk.Devices.Business.Helpers
{
    public static class StringOutputHelper
    {
        public static string ToHumanReadableString(this IEnumerable<DeviceOperationParameter> parameters)
        {
            // Trim drops the space left after the last ", ", and TrimEnd then removes the comma.
            return parameters.Aggregate(string.Empty, (current, parameter) => $"{current}{parameter.Key}: {parameter.Value}, ")
                .Trim()
                .TrimEnd(',');
        }
    }
}
