/*
 * Holds a project's folder list, which starts empty rather than null.
 */
namespace Zalralix.Services.Porters;

using System.Collections.Generic;

public sealed class PorterProjectSettings
{
    public List<string> Folders { get; set; } = new();
}
