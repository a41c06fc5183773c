namespace Zalralix.Services;

/// <summary>The public members of <see cref="MediaUrlService"/> (written by hand for the AutomaticInterface generator).</summary>
public interface IMediaUrlService
{
    Task<string?> GetOrCreateUrl(string key, string mimeType, Func<Task<byte[]>> loadBytes);
}
