/*
 * Manages the device schemas stored for the current vault through the database provider, and
 * raises OnSchemasChanged after writes so listeners can refresh. Hash lookups try the local
 * database first, then the remote store client, and save what they fetch as an ordinary user
 * schema. Each GetBuiltInSchemas call reconciles the stored built-ins and the CSV upload layouts
 * against JSON resources embedded in this assembly, under a one-at-a-time lock. Import and export
 * go through the file picker and the schema serializer. Every database call needs VaultId, which
 * throws until the provider has a vault.
 */
using System.Reflection;
using System.Text.Json;
using CorUI.Services;
using Zalralix.Services;
using Zalralix.Services.Provenance;
using Jalsavo.DataVault.Entities.Business;
using Jalsavo.DataVault.Entities.Business.Schemas;
using Jalsavo.Vault.Database;
using Schema;
using Path = System.IO.Path;

namespace Zalralix.NativeCore.Services;

public class SchemaService : ISchemaService
{
    // The layouts shipping with the app, by name and embedded resource.
    private static readonly BuiltInSchema[] BuiltIns =
    [
        new("Jalsavo Default", "DefaultSchema.json"),
        new("Jalsavo TAMS", "TamsSchema.json"),
        new("Jalsavo ID", "IdSchema.json"),
        new("Spectral Image", "SpectralImageSchema.json"),
    ];

    /// <summary>
    /// Deserialized embedded schemas keyed by resource file name. The cache is static and shared by
    /// all instances, and LoadEmbeddedSchema fills it under a lock on this dictionary.
    /// </summary>
    private static readonly Dictionary<string, Schema.Schema> EmbeddedSchemas = [];

    // The CSV upload layouts, each paired with the hash of its trimmed headers.
    private static readonly Lazy<List<(Schema.Schema Layout, string Hash)>> CsvLayouts = new(() =>
    {
        var layouts = new List<(Schema.Schema, string)>();
        // Any embedded resource whose name contains the CSV layouts folder segment counts as a
        // layout. The Lazy runs this once, and in its default mode an exception thrown here is
        // cached and rethrown on every later access.
        foreach (var resource in ResourceAssembly.GetManifestResourceNames()
                     .Where(name => name.Contains(".Resources.CsvLayouts.", StringComparison.Ordinal)))
        {
            using var reader = new StreamReader(ResourceAssembly.GetManifestResourceStream(resource)!);
            string json = reader.ReadToEnd();
            var layout = SchemaDeserializer.Deserialize(json)
                         ?? throw new InvalidOperationException($"CSV layout {resource} could not be deserialized");
            // The JSON is parsed a second time to read the raw "headers" array, and GetProperty
            // throws if that array is missing.
            using var document = JsonDocument.Parse(json);
            var headers = document.RootElement.GetProperty("headers").EnumerateArray()
                .Select(header => header.GetString()!.Trim());
            layouts.Add((layout, SchemaHash.Compute(headers)));
        }
        return layouts;
    });

    private sealed record BuiltInSchema(string Name, string Resource);

    private IDbProvider dbProvider;
    private ISchemaStoreClient storeClient;
    private IFilePickerService filePickerService;
    private IProvenanceSource provenance;
    private const string SchemaFileFilter = "Schema files|*.json";
    private readonly SemaphoreSlim _builtInLock = new(1, 1);

    public SchemaService(IDbProvider dbProvider, ISchemaStoreClient storeClient, IFilePickerService filePickerService,
        IProvenanceSource? provenance = null)
    {
        this.dbProvider = dbProvider;
        this.storeClient = storeClient;
        this.filePickerService = filePickerService;
        this.provenance = provenance!;
    }

    private static Assembly ResourceAssembly => typeof(SchemaService).Assembly;

    public event Action? OnSchemasChanged;

    private ISchemaDbService Database => dbProvider.SchemaDb;

    /// <summary>
    /// This property throws InvalidOperationException while the provider has no vault, so every
    /// method that touches the database fails the same way.
    /// </summary>
    private string VaultId =>
        dbProvider.VaultId ?? throw new InvalidOperationException("Database not initialized");

    public async Task<IEnumerable<DeviceSchema>> GetAllSchemas()
    {
        return await Database.GetSchemas(VaultId);
    }

    public async Task<DeviceSchema?> GetSchema(string schemaId)
    {
        return await Database.GetSchema(VaultId, schemaId);
    }

    public async Task<DeviceSchema?> FindSchemaByHash(string hash)
    {
        return await Database.GetSchemaByHash(VaultId, hash);
    }

    public async Task<DeviceSchema?> ResolveSchema(string hash)
    {
        var cached = await FindSchemaByHash(hash);
        if (cached != null) return cached;

        var fetched = await storeClient.TryFetchSchema(hash);
        if (fetched == null) return null;

        // The fetched schema has its Identifier cleared before it is saved. Setting IsBuiltIn to
        // false means CreateSchema fills in missing provenance and DeleteSchema will allow its
        // removal.
        fetched.Identifier = null;
        fetched.IsBuiltIn = false;

        return await CreateSchema(fetched);
    }

    public async Task<DeviceSchema> CreateSchema(DeviceSchema schema)
    {
        // User schemas carry the creating user's identity; built-in and fetched schemas
        // keep whatever provenance their definition already declares.
        if (!schema.IsBuiltIn)
            schema.Provenance ??= DefinitionChanges.ForCreate(provenance);

        var created = await Database.AddSchema(VaultId, schema);
        OnSchemasChanged?.Invoke();
        return created;
    }

    public async Task UpdateSchema(DeviceSchema schema)
    {
        // A schema with no identifier is ignored silently and no change event is raised.
        if (string.IsNullOrEmpty(schema.Identifier))
            return;

        // Record who this revision is by, based on the previously stored revision.
        var previous = await Database.GetSchema(VaultId, schema.Identifier);
        // previous is null when the identifier is not stored, and ForUpdate then receives null for
        // both the old schema and its provenance.
        schema.Provenance = DefinitionChanges.ForUpdate(provenance, previous, schema, previous?.Provenance);

        await Database.UpdateSchema(VaultId, schema);
        OnSchemasChanged?.Invoke();
    }

    public async Task<bool> DeleteSchema(string schemaId)
    {
        var schema = await GetSchema(schemaId);
        // An unknown or built-in schema returns false without touching the database. Otherwise the
        // event fires even when the database reports nothing deleted.
        if (schema == null || schema.IsBuiltIn)
            return false;

        var deleted = await Database.DeleteSchema(VaultId, schemaId);
        OnSchemasChanged?.Invoke();
        return deleted;
    }

    public async Task<DeviceSchema> GetBuiltInSchema()
    {
        // The first built-in schema (the default) backs the global metric set on screen.
        return (await GetBuiltInSchemas())[0];
    }

    public async Task<IReadOnlyList<DeviceSchema>> GetBuiltInSchemas()
    {
        var changed = false;
        // The lock serializes reconciliation, so two concurrent callers cannot both find a
        // built-in missing and insert it twice.
        await _builtInLock.WaitAsync();
        List<DeviceSchema> builtIns;
        try
        {
            // Reconcile the stored built-ins against the layouts bundled with this build - insert
            // the schemas that are missing, advance any whose embedded version differs.
            // A stored schema matches by exact name; the first built-in also matches a stored
            // built-in without hashes whose name is none of the known built-in names.
            var stored = (await Database.GetSchemas(VaultId)).Where(schema => schema.IsBuiltIn).ToList();

            builtIns = new List<DeviceSchema>(BuiltIns.Length);

            foreach (var definition in BuiltIns)
            {
                // The name-less fallback applies only to the first entry, so a renamed default
                // schema is adopted instead of duplicated. Example: a stored built-in "Legacy"
                // with no hashes becomes "Jalsavo Default" and is updated in place.
                var builtIn = stored.FirstOrDefault(schema => schema.Name == definition.Name)
                              ?? (definition == BuiltIns[0]
                                  ? stored.FirstOrDefault(schema =>
                                      schema.Hashes.Count == 0 && BuiltIns.All(known => known.Name != schema.Name))
                                  : null);
                // This throws if the resource is absent. The whole call then fails, and the lock
                // is still released.
                var content = LoadEmbeddedSchema(definition.Resource);

                if (builtIn == null)
                {
                    builtIn = await Database.AddSchema(VaultId, new DeviceSchema
                    {
                        Name = definition.Name,
                        Version = content.Version,
                        IsBuiltIn = true,
                        Metrics = content.Metrics.ToList(),
                    });
                    changed = true;
                }
                else if (builtIn.Version != content.Version)
                {
                    // Only Version is compared, so the stored metrics are replaced wholesale on a
                    // version change and left as they are otherwise. ToList gives the stored
                    // schema its own list instead of the cached schema's collection.
                    builtIn.Version = content.Version;
                    builtIn.Metrics = content.Metrics.ToList();
                    await Database.UpdateSchema(VaultId, builtIn);
                    changed = true;
                }

                builtIns.Add(builtIn);
            }

            // The CSV upload layouts seed the same way, linked by the hash of their headers.
            changed |= await SeedCsvLayouts(stored);
        }
        finally
        {
            // Releasing in finally keeps a failed reconciliation from leaving the semaphore held
            // for every later caller.
            _builtInLock.Release();
        }

        // The event is raised once, after the lock is released. SemaphoreSlim is not reentrant, so
        // a handler that calls GetBuiltInSchemas again would otherwise deadlock.
        if (changed)
            OnSchemasChanged?.Invoke();

        return builtIns;
    }

    private async Task<bool> SeedCsvLayouts(List<DeviceSchema> stored)
    {
        var changed = false;

        foreach (var (layout, sourceHash) in CsvLayouts.Value)
        {
            // An unnamed layout is stored under its header hash as its name. For example, a layout
            // with no name and hash H is matched and inserted as "H".
            var existing = stored.FirstOrDefault(schema => schema.IsBuiltIn && schema.Name == (layout.Name ?? sourceHash));

            if (existing == null)
            {
                await Database.AddSchema(VaultId, new DeviceSchema
                {
                    Name = layout.Name ?? sourceHash,
                    Version = layout.Version,
                    IsBuiltIn = true,
                    Hashes = [sourceHash],
                    Metrics = layout.Metrics.ToList(),
                });
                changed = true;
            }
            else if (existing.Version != layout.Version || !existing.Hashes.Contains(sourceHash))
            {
                // An update happens when the version differs or the header hash is not yet
                // recorded. Hashes are only added here, never removed.
                existing.Version = layout.Version;
                existing.Metrics = layout.Metrics.ToList();
                if (!existing.Hashes.Contains(sourceHash))
                    existing.Hashes.Add(sourceHash);
                await Database.UpdateSchema(VaultId, existing);
                changed = true;
            }
        }

        return changed;
    }

    private static Schema.Schema LoadEmbeddedSchema(string resource)
    {
        lock (EmbeddedSchemas)
        {
            if (EmbeddedSchemas.TryGetValue(resource, out var cached))
                return cached;

            // The first resource whose name ends in "." plus the file name matches, ignoring case.
            // For example, "DefaultSchema.json" matches any namespace prefix.
            var name = ResourceAssembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("." + resource, StringComparison.OrdinalIgnoreCase));
            if (name == null)
                throw new InvalidOperationException($"Schema resource {resource} not found in {ResourceAssembly.FullName}");

            using var reader = new StreamReader(ResourceAssembly.GetManifestResourceStream(name)!);
            var schema = SchemaDeserializer.Deserialize(reader.ReadToEnd())
                         ?? throw new InvalidOperationException($"Schema resource {resource} could not be deserialized");
            // Only successful loads are cached, so a missing or unreadable resource is looked up
            // again on the next call.
            EmbeddedSchemas[resource] = schema;
            return schema;
        }
    }

    public async Task<bool> ExportSchema(string schemaId)
    {
        var schema = await GetSchema(schemaId);
        if (schema == null) return false;

        // A schema with an empty name is offered as "metric-schema.json".
        var defaultName = string.IsNullOrEmpty(schema.Name) ? "metric-schema" : schema.Name;
        var filePath = await filePickerService.SaveFileAsync(new FileSaveOptions
        {
            Title = "Export Schema",
            DefaultFileName = defaultName + ".json",
            Filter = SchemaFileFilter,
        });
        // A cancelled picker gives an empty path, and the method reports false without writing
        // anything.
        if (string.IsNullOrEmpty(filePath)) return false;

        await File.WriteAllTextAsync(filePath, DeviceSchemaSerializer.Serialize(schema));
        return true;
    }

    public async Task<DeviceSchema?> ImportSchema()
    {
        var paths = await filePickerService.PickFilesAsync(new FilePickerOptions
        {
            Title = "Import Schema",
            AllowMultiple = false,
            Filter = SchemaFileFilter,
        });
        if (paths.Count == 0) return null;

        // Only the first picked path is used. A missing file or JSON that deserializes to null
        // returns null, and nothing is stored.
        var filePath = paths[0];
        if (!File.Exists(filePath)) return null;

        var json = await File.ReadAllTextAsync(filePath);
        var schema = DeviceSchemaSerializer.Deserialize(json);
        if (schema == null) return null;

        schema.Identifier = null;
        schema.IsBuiltIn = false;
        if (string.IsNullOrEmpty(schema.Name))
            schema.Name = Path.GetFileNameWithoutExtension(filePath);

        return await CreateSchema(schema);
    }
}
