using Zalralix.Porters;
using Zalralix.Services.Porters;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// One selectable import path as shown in the picker: a porter, one of its importers, and that
/// importer's statically declared fit for the file. A porter with several importers yields one candidate
/// each, labelled "{Title} ({ImporterTypeName})" when the porter has more than one - otherwise just its title.
/// </summary>
public sealed record PorterCandidate(LoadedPorter Porter, PorterImporter Importer, PorterConfidence Confidence)
{
	/// <summary>Picker label; distinguishes the multiple importers of one porter when there are more than one.</summary>
	public string Label => Porter.Importers.Count > 1
		? $"{Porter.Title} ({Importer.GetType().Name})"
		: Porter.Title;

	/// <summary>Composite identity: porter folder + importer type.</summary>
	public string Key => $"{Porter.Folder}|{Importer.GetType().FullName}";
}
