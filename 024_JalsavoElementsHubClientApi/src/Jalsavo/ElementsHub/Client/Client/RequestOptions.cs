/*
 * Holds what BuildRequest in ApiClient turns into the URL, the headers and the body of one
 * request. Multimap holds keys with several values. FileParameter serves both for uploads and for
 * binary responses.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Jalsavo.ElementsHub.Client.Client;

/// <summary>What one request carries besides its path.</summary>
public class RequestOptions
{
    public Dictionary<string, string> PathParameters { get; set; } = new();
    public Multimap<string, string> QueryParameters { get; set; } = new();
    public Multimap<string, string> HeaderParameters { get; set; } = new();
    public Dictionary<string, string> FormParameters { get; set; } = new();
    public Multimap<string, FileParameter> FileParameters { get; set; } = new();
    public object Data { get; set; }
}

/// <summary>A dictionary holding several values per key.</summary>
public class Multimap<TKey, TValue> : Dictionary<TKey, IList<TValue>>
{
    /// <summary>
    /// Hides Dictionary's Add for a single value. The first value for a key creates its list, and
    /// later values append instead of throwing on the duplicate key.
    /// </summary>
    public void Add(TKey key, TValue value)
    {
        if (!TryGetValue(key, out IList<TValue> values))
            this[key] = values = new List<TValue>();
        values.Add(value);
    }

    /// <summary>
    /// Copies the values one by one, so this map's lists are never the same instances as other's.
    /// </summary>
    public void Add(Multimap<TKey, TValue> other)
    {
        foreach (var (key, values) in other)
            foreach (TValue value in values)
                Add(key, value);
    }
}

/// <summary>A file sent in a multipart request, or a binary response body.</summary>
public class FileParameter
{
    /// <summary>
    /// A file with no name goes out under no_file_name_provided as its multipart file name.
    /// </summary>
    public FileParameter(Stream content) : this("no_file_name_provided", content) { }

    public FileParameter(string filename, Stream content) : this(filename, null, content) { }

    public FileParameter(string filename, string contentType, Stream content)
    {
        Name = filename;
        ContentType = contentType;
        Content = content;
    }

    public string Name { get; set; }
    public string ContentType { get; set; }
    public Stream Content { get; set; }

    /// <summary>
    /// Lets a Stream be passed wherever a FileParameter is expected, with the default name and no
    /// content type.
    /// </summary>
    public static implicit operator FileParameter(Stream content) => new(content);
}
