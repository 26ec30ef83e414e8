using System.Text.Json;

namespace LanteNo.Launcher.Core;

/// <summary>
/// The variant choice for one group: which build was chosen, so an update
/// reproduces exactly the same files.
/// </summary>
public sealed record VariantChoice(VariantGroup Group, VariantOption Selected)
{
    /// <summary>"Group: Option" for log lines.</summary>
    public string Label => Group.Title + ": " + Selected.Title;
}

/// <summary>One entry the signed manifest carries that the user is NOT getting.</summary>
public sealed record OmittedFile(string Path, long Size, string Because);

public static class Variants
{
    /// <summary>
    /// Current manifest groups with the saved choices applied: a saved option
    /// that still exists wins, anything else (first install, removed option)
    /// falls back to the group's declared default.
    /// </summary>
    public static List<VariantChoice> Resolve(Manifest manifest, IReadOnlyDictionary<string, string>? saved)
    {
        // A manifest without variant groups yields an empty list.
        var choices = new List<VariantChoice>();
        foreach (var group in manifest.Variants ?? [])
        {
            // A missing or null saved map counts as no saved choice for every group.
            string? wanted = saved != null && saved.TryGetValue(group.Id, out var id) ? id : null;
            // First throws when no option's Id equals the group's Default, so a manifest must
            // always declare a default that exists.
            var selected = group.Options.FirstOrDefault(o => o.Id == wanted)
                ?? group.Options.First(o => o.Id == group.Default);
            choices.Add(new VariantChoice(group, selected));
        }
        return choices;
    }
}
