/*
 * Keeps a product's named presets in one JSON list file. Every call reads the whole file through
 * Load under one shared lock, and Save and Delete rewrite the whole list, so concurrent
 * read-modify-write steps in this process don't interleave.
 */
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Models;

namespace WpdConverter.Core.Services;

/// <summary>Named option presets of a product, in one JSON file; a name is unique (case-insensitive).</summary>
public static class PresetManager
{
    private const string FileName = "presets.json";
    /// <summary>
    /// One lock for all products, held across each read and each rewrite of the file.
    /// </summary>
    private static readonly object Gate = new();

    public static IEnumerable<ConversionPreset> GetAll(ProductProfile product)
    {
        lock (Gate)
            return Load(product);
    }

    /// <summary>
    /// Reads the file again on each call, and the name match ignores case, so "Draft" finds
    /// "draft".
    /// </summary>
    public static ConversionPreset? GetByName(string name, ProductProfile product) =>
        GetAll(product).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A preset of an existing name replaces it in place, so the dropdown order stays.</summary>
    public static void Save(ConversionPreset preset, ProductProfile product)
    {
        lock (Gate)
        {
            var all = Load(product);
            var i = all.FindIndex(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
                all[i] = preset;
            else
                all.Add(preset);
            DataStore.Write(DataStore.PathOf(product, FileName), all);
        }
    }

    public static void Delete(string name, ProductProfile product)
    {
        lock (Gate)
        {
            var all = Load(product);
            // Writes only when something was removed, so an unknown name leaves the file
            // untouched.
            if (all.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) > 0)
                DataStore.Write(DataStore.PathOf(product, FileName), all);
        }
    }

    /// <summary>
    /// A missing or unreadable file yields an empty list, so the next Save starts a fresh file.
    /// </summary>
    private static List<ConversionPreset> Load(ProductProfile product) =>
        DataStore.Read<List<ConversionPreset>>(DataStore.PathOf(product, FileName)) ?? [];
}
