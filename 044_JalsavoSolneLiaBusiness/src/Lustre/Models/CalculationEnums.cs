namespace Jalsavo.SolneLia.Business.Lustre.Models;

/// <summary>How the input values of the lustre model are encoded.</summary>
public enum LustreInputEncoding
{
    /// <summary>The values are used as delivered; the default.</summary>
    AsDelivered,

    /// <summary>The values are sRGB-encoded.</summary>
    Srgb,
}

/// <summary>Which way a profile runs.</summary>
public enum LustreProfileDirection { Auto, Vertical, Horizontal }
