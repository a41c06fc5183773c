/*
 * Five kinds of import option; Device is the zero default.
 */
namespace Zalralix.Services.Open;

public enum ImportOptionKind
{
    Device,
    Archive,
    Cxf,
    Porter,
    Csv
}
