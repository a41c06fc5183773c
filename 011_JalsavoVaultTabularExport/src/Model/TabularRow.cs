/*
 * A row holding its cells in a list that starts empty.
 */
using System.Collections.Generic;

namespace Jalsavo.Vault.TabularExport.Model;

public record TabularRow
{
    public List<TabularCell> Cells { get; init; } = [];
}
