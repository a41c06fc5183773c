/*
 * Parses text of delimited numeric rows into light sources, one per value column, and keeps them
 * in a store that subclasses supply through Load and Store. ImportAll loads the stored list,
 * appends the new sources, registers each spectrum with CieTables and stores the whole list back.
 * RegisterAll repeats that registration for everything stored, and Delete removes every source
 * with the given label.
 */
using System.Globalization;
using Zalralix.Services;
using Jalsavo.SolneLia.Business.Colour;

namespace Zalralix.NativeCore.Services;

/// <summary>
/// The light-source library over a store: a file of a wavelength column and one value column per light source
/// (a first row of names, else the name given) is taken in, each name cleaned and versioned past the ones kept.
/// </summary>
public abstract class LightSourceLibraryBase : ILightSourceLibrary
{
    protected abstract Task<List<LightSource>> Load();

    protected abstract Task Store(List<LightSource> sources);

    public async Task<IReadOnlyList<LightSource>> GetAll() => await Load();

    public async Task<LightSource> Import(string name, string text, string source) =>
        (await ImportAll(name, text, source))[0];

    public async Task<IReadOnlyList<LightSource>> ImportAll(string name, string text, string source)
    {
        // Lines are split on comma, semicolon, tab or space, and empty cells are dropped, so "380,
        // 0.5" gives two cells.
        var rows = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split([',', ';', '\t', ' '], StringSplitOptions.RemoveEmptyEntries))
            .ToList();
        var numbers = rows.Where(cells => cells.Length >= 2 && cells.All(IsNumber)).ToList();
        var header = rows.FirstOrDefault(cells => cells.Length >= 2 && !cells.All(IsNumber));
        // Data rows have at least two cells, all numeric; the header is the first row of two or
        // more cells with any non-number. The narrowest data row sets the column count, so rows of
        // 3 and 4 cells give 2 value columns.
        var columns = numbers.Count == 0 ? 0 : numbers.Min(cells => cells.Length) - 1;
        if (numbers.Count < 2 || columns < 1)
            throw new InvalidDataException($"{name}: no wavelength and value columns found.");

        var sources = await Load();
        var imported = new List<LightSource>();
        for (var column = 1; column <= columns; column++)
        {
            // Header names are used only when there are several value columns and the header
            // reaches that column; otherwise every column takes the given name.
            var baseName = LightSourceNames.Clean(columns > 1 && header != null && header.Length > column ? header[column] : name);
            // If versions 1 and 3 of the cleaned name are stored, the import gets 4, and a new
            // name gets 1. Sources added earlier in this loop count too.
            var version = sources.Where(existing => existing.Name == baseName).Select(existing => existing.Version).DefaultIfEmpty(0).Max() + 1;
            var light = new LightSource(baseName, version,
                numbers.Select(cells => Number(cells[0])).ToArray(),
                numbers.Select(cells => Number(cells[column])).ToArray(),
                source, DateTime.UtcNow);
            CieTables.Register(light.ToSpd());
            sources.Add(light);
            imported.Add(light);
        }

        await Store(sources);
        return imported;
    }

    public async Task Delete(string label)
    {
        var sources = await Load();
        if (sources.RemoveAll(source => source.Label == label) > 0)
            await Store(sources);
    }

    public async Task RegisterAll()
    {
        foreach (var source in await Load())
            CieTables.Register(source.ToSpd());
    }

    private static bool IsNumber(string cell) =>
        double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    private static double Number(string cell) => double.Parse(cell, NumberStyles.Float, CultureInfo.InvariantCulture);
}
