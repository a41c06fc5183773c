using Jalsavo.Vault.PdfReporting.Model;

namespace Jalsavo.Vault.PdfReporting.Templates;

/// <summary>
/// The built-in, always-available fallback template: a package holding a template with
/// id "default" and all design settings at their defaults.
/// </summary>
public static class PdfDefaultTemplate
{
    /// <summary>
    /// The display name used for the fallback template; its id stays "default".
    /// </summary>
    public const string Name = "Default";

    /// <summary>
    /// A fresh package on every call, so callers can change it without touching a shared instance.
    /// </summary>
    public static PdfTemplatePackage CreatePackage() => new()
    {
        Template = new PdfTemplate { Id = "default", Name = Name },
    };
}
