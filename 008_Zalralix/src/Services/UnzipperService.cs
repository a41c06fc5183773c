/*
 * Streams a zip archive unpacked by browser JavaScript back into .NET, one entry at a time.
 * StartUnzip hands the JS function the file element and a reference to this object, and JS then
 * calls the JSInvokable methods below. Chunks build up in one shared MemoryStream tied to the
 * current filename. When an entry completes, its bytes are raised through OnZipEntry and the
 * buffer is reset. Chunks must arrive one entry at a time, since a new filename throws away the
 * buffered bytes.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using AutomaticInterface;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace Zalralix.Services;

[GenerateAutomaticInterface]
public class UnzipperService : IUnzipperService, IDisposable
{
    private readonly IJSRuntime _js;
    /// <summary>
    /// Lets JavaScript call back into this instance; it is disposed in Dispose.
    /// </summary>
    private readonly DotNetObjectReference<UnzipperService> _objRef;
    private MemoryStream _currentStream;
    private string _currentFilename;

    /// <summary>
    /// Starts with a no-op handler, so the Invoke in OnZipEntryComplete has a target even when
    /// nothing has subscribed.
    /// </summary>
    public event Func<ZipEntry, Task> OnZipEntry = _ => Task.CompletedTask;

    public UnzipperService(IJSRuntime js)
    {
        _js = js;
        _objRef = DotNetObjectReference.Create(this);
        _currentStream = new MemoryStream();
    }

    /// <summary>
    /// Unzip directly in browser using JavaScript
    /// </summary>
    public async Task StartUnzip(ElementReference browserFile)
    {
        await _js.InvokeVoidAsync("zipInterop.extractZip", browserFile, _objRef);
    }

    [JSInvokable]
    public Task OnZipEntries(object entriesMetadata)
    {
        // Called with the overall metadata of the archive
        Console.WriteLine($"ZIP has entries: {JsonSerializer.Serialize(entriesMetadata)}");
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnZipDirectory(string dirName)
    {
        // This is a directory entry
        Console.WriteLine($"Directory: {dirName}");
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnZipEntryChunk(string filename, byte[] chunk)
    {
        // Called multiple times per entry with data chunks
        if (_currentFilename != filename)
        {
            _currentStream.Dispose();
            _currentStream = new MemoryStream();
            _currentFilename = filename;
        }

        _currentStream.Write(chunk, 0, chunk.Length);
        return Task.CompletedTask;
    }

    [JSInvokable]
    public async Task OnZipEntryComplete(string filename)
    {
        // Called once per entry when it's completely decompressed
        if (_currentStream.Length > 0 || _currentFilename == null)
        {
            var data = _currentStream.ToArray();
            await this.OnZipEntry.Invoke(new ZipEntry(filename, data));

            _currentStream.Dispose();
            _currentStream = new MemoryStream();
            _currentFilename = null;
        }
    }

    [JSInvokable]
    public Task OnZipEntryError(string filename, string error)
    {
        // Error happened while extracting an entry
        Console.Error.WriteLine($"Error extracting {filename}: {error}");
        // Resets the buffer so partial bytes never merge into the next entry.
        _currentStream.Dispose();
        _currentStream = new MemoryStream();
        _currentFilename = null;
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnZipExtractionComplete()
    {
        // All entries of the zip have been processed
        Console.WriteLine("All entries processed");
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _currentStream?.Dispose();
        _objRef?.Dispose();
    }
}
