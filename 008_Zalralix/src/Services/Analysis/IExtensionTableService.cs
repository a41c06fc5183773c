using Zalralix.Analysis;

namespace Zalralix.Services.Analysis;

/// <summary>Which analysis extensions a table uses, and their configuration.</summary>
public interface IExtensionTableService
{
	Task<IReadOnlyList<ExtensionTableState>> Describe(string bundleId);

	Task SetActive(string bundleId, string extensionId, bool active);

	Task SetConfiguration(string bundleId, string extensionId, string json);

	Task<IReadOnlyList<IAnalysisExtension>> Suggestions(string bundleId);
}
