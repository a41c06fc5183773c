/*
 * An IOException subtype that exposes a path through TargetPath.
 */
using System.IO;

namespace Jalsavo.AppearanceElements.Porters.Business;

public sealed class RaaTargetInUseException : IOException
{
    public string TargetPath { get; }
}
