using System.Text.Json.Nodes;
using Zalralix.Services.Intents.Navigation;

namespace Zalralix.Services.Intents.Workflows;

/// <summary>A table window on its navigation surface, and whether it was opened.</summary>
public sealed record TableWindow(NavigationSurface Surface, bool Opened);
