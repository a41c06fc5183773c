using Jalsavo.DataVault.Entities.Business.Categories;

namespace Zalralix.Services;

/// <summary>One tab of a categorised sample browser: a value of a category instance, with its count.</summary>
public sealed record CategoryTab(string Value, CategoryInstance Instance, int Count)
{
	/// <summary>The tab without a value, which stands for all samples.</summary>
	public bool IsAll => Value is null;

	/// <summary>The tab of samples that carry no value in this instance.</summary>
	public bool IsNoValue => Value == "__none__";
}
