using Microsoft.AspNetCore.Components;

namespace Zalralix.Services;

/// <summary>The public members of <see cref="UnzipperService"/> (written by hand for the AutomaticInterface generator).</summary>
public interface IUnzipperService
{
    event Func<ZipEntry, Task> OnZipEntry;

    Task StartUnzip(ElementReference browserFile);

    Task OnZipEntries(object entriesMetadata);

    Task OnZipDirectory(string dirName);

    Task OnZipEntryChunk(string filename, byte[] chunk);

    Task OnZipEntryComplete(string filename);

    Task OnZipEntryError(string filename, string error);

    Task OnZipExtractionComplete();
}
