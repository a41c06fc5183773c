using System.ComponentModel;
using System.Reflection;

namespace PdfExport.Helpers
{
    public record CoverProperty(string Label, string Value);

    public static class AttributeHelper
    {
        /// <summary>
        /// Public readable properties of the general information, labelled by their [DisplayName] or
        /// else their name, in declaration order; properties marked [Browsable(false)] are left out.
        /// </summary>
        public static IReadOnlyList<CoverProperty> GetCoverProperties(object? generalInformation)
        {
            if (generalInformation is null)
            {
                return [];
            }

            return generalInformation.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead && property.GetIndexParameters().Length == 0 && property.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false)
                .Select(property => new CoverProperty(
                    property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name,
                    Convert.ToString(property.GetValue(generalInformation), System.Globalization.CultureInfo.InvariantCulture) ?? ""))
                .ToList();
        }
    }
}
