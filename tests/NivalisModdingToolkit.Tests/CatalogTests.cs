/*
 * Tests how module candidates are vetted. A file that is not an assembly yields no metadata and is
 * skipped as unreadable. Select admits only valid declarations with unique ids, sorts the admitted
 * modules and reports each skipped file in input order.
 */
namespace NivalisModdingToolkit.Tests;

public class CatalogTests
{
    /// <summary>
    /// Every candidate sits under /mods/, so a duplicate message can name the full path of the file
    /// that was loaded first.
    /// </summary>
    private static ModuleCandidate Declared(string file, string id, string label = "Label", int contract = 1, int order = 0) =>
        new("/mods/" + file, new ToolkitModuleMetadata(id, label, contract, false, order));

    [Fact]
    public void A_file_that_is_not_an_assembly_is_skipped_as_unreadable()
    {
        var path = Path.Combine(Build.TempFolder(), "notes.module");
        File.WriteAllText(path, "not an assembly");

        var candidate = ModuleMetadataReader.Inspect(path);
        var (loaded, skipped) = ModuleCatalog.Select([candidate]);

        Assert.Null(candidate.Metadata);
        Assert.Empty(loaded);
        // The message starts with the bare file name and "unreadable (", followed by a reason.
        Assert.StartsWith("notes.module: unreadable (", Assert.Single(skipped));
    }

    [Fact]
    public void Select_skips_invalid_declarations_and_duplicates_and_orders_the_rest()
    {
        var (loaded, skipped) = ModuleCatalog.Select([
            Declared("a.module", "Bad Id"),
            Declared("b.module", "beta", label: " "),
            Declared("c.module", "gamma", contract: 2),
            Declared("d.module", "zeta", order: -1),
            Declared("e.module", "alpha"),
            Declared("f.module", "alpha"),
            new ModuleCandidate("/mods/g.module", null),
            new ModuleCandidate("/mods/h.module", null, Malformed: "expected 3 constructor arguments, found 2"),
        ]);

        // zeta comes before alpha because its order is -1 against alpha's 0. f is refused as a
        // duplicate, so the alpha from e is the one kept.
        Assert.Equal(["zeta", "alpha"], loaded.Select(m => m.Id));
        Assert.Equal([
            "a.module: invalid id 'Bad Id' (use lowercase letters, digits, '.', '_' or '-')",
            "b.module: empty label",
            "c.module: built for contract 2; this toolkit supports 1-1",
            "f.module: duplicate id 'alpha' (already loaded from /mods/e.module)",
            "g.module: no [assembly: ToolkitModule(...)] declaration",
            "h.module: malformed declaration (expected 3 constructor arguments, found 2)",
        ], skipped);
    }
}
