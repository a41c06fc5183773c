/*
 * Lists the compression choices for binary export; None, the zero value, is the default when
 * nothing is set.
 */
namespace Jalsavo.Sdk.Porter.Business;

public enum ExportCompressionLevel
{
    None = 0,
    Balanced = 1,
    Fastest = 2,
    SmallestSize = 3
}
