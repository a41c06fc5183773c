/*
 * Part storage contract plus a no-op implementation. NoOpPartService answers every query with
 * nothing: an empty list, a null part, a created part handed back unchanged, a delete reported as
 * false and an empty image id.
 */
using Jalsavo.DataVault.Entities.Business.Jobs;

namespace Zalralix.Services;

public interface IPartService
{
    Task<IEnumerable<Part>> GetParts();
    Task<Part?> GetPart(string id);
    Task<Part> CreatePart(Part part);
    Task UpdatePart(Part part);
    Task<bool> DeletePart(string id);
    Task<string> StoreImage(byte[] data, string mimeType);

    /// <summary>
    /// The default body does nothing, so implementers need not provide a reset.
    /// </summary>
    public void Reset() { }
    
    public event Action? OnPartsChanged;
}

public class NoOpPartService : IPartService
{
    public Task<IEnumerable<Part>> GetParts() => Task.FromResult<IEnumerable<Part>>(Array.Empty<Part>());
    public Task<Part?> GetPart(string id) => Task.FromResult<Part?>(null);
    public Task<Part> CreatePart(Part part) => Task.FromResult(part);
    public Task UpdatePart(Part part) => Task.CompletedTask;
    public Task<bool> DeletePart(string id) => Task.FromResult(false);
    public Task<string> StoreImage(byte[] data, string mimeType) => Task.FromResult("");

    /// <summary>
    /// Handlers attached here are discarded and never invoked.
    /// </summary>
    public event Action? OnPartsChanged
    {
        add { }
        remove { }
    }
}
