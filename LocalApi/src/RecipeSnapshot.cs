/*
 * Builds a report of the meal and ingredient recipe definitions currently loaded in memory, for a
 * caller that supplies a logging callback. Capture finds every loaded asset of both recipe types
 * and converts each one into a RecipeRow. ReadItem and ReadAmount turn item references and amounts
 * into small records along the way. Meal rows are also checked against the MealDatabase
 * known-recipe list, which is read once into a set of instance IDs. A recipe that throws while
 * being read is logged and counted instead of stopping the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NivalisModdingToolkit;

namespace NivalisModdingToolkit;

/// <summary>One native pass over currently loaded recipe definition assets.</summary>
internal static class RecipeSnapshot
{
    /// <summary>
    /// Returns an anonymous object. The log callback gets one message for each recipe asset that
    /// could not be read.
    /// </summary>
    public static object Capture(Action<string> log)
    {
        int failures = 0;
        List<RecipeRow> recipes = new();
        // FindObjectsOfTypeAll only returns objects already loaded, so recipes that are not loaded
        // yet never appear here.
        var meals = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Nivalis.CraftingSystem.MealRecipeDefinition>());
        var ingredients = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Nivalis.CraftingSystem.IngredientRecipeDefinition>());
        var database = Nivalis.CraftingSystem.MealDatabase._Instance_k__BackingField;
        // If the database instance or its list is null, membership is treated as unavailable, and
        // each meal's Known becomes null rather than false.
        var knownReferences = database == null ? null : database.knownRecipes;
        bool membershipAvailable = knownReferences != null;
        // Instance IDs make the membership test a set lookup. Null list entries are skipped.
        var known = new HashSet<int>();
        if (knownReferences != null)
        {
            foreach (var recipe in knownReferences)
            {
                if (recipe != null) known.Add(recipe.GetInstanceID());
            }
        }

        foreach (var asset in meals)
        {
            // A failure anywhere in a recipe discards that whole recipe, including any inputs
            // already collected for it.
            try
            {
                var recipe = asset.Cast<Nivalis.CraftingSystem.MealRecipeDefinition>();
                List<InputRow> inputs = new();
                if (recipe.inputsNew != null)
                {
                    foreach (var input in recipe.inputsNew)
                    {
                        // A null slot throws on purpose so the catch below counts the recipe as
                        // skipped instead of reporting it with a slot missing.
                        if (input == null) throw new InvalidOperationException("Meal recipe contains a missing input slot.");
                        // Null tags are dropped. Each tag uses its localized text when the chain
                        // is present and falls back to the Unity object name otherwise.
                        string[] tags = input.AllowedTags == null
                            ? Array.Empty<string>()
                            : input.AllowedTags.Where(tag => tag != null).Select(tag => tag.name?.Obj?.text ?? tag.Cast<UnityEngine.Object>().name).ToArray();
                        inputs.Add(new InputRow(ReadItem(input.DefaultItem), input.Amount, input.Slot.ToString(), input.ProcessingType.ToString(), tags));
                    }
                }
                List<RecipeReference> prerequisites = new();
                if (recipe.unlockPrerequisites != null)
                {
                    foreach (var prerequisite in recipe.unlockPrerequisites)
                    {
                        // Null prerequisites are skipped silently, unlike null input slots.
                        if (prerequisite != null) prerequisites.Add(new RecipeReference(prerequisite.GetInstanceID(), prerequisite.guid?.guid, prerequisite.name));
                    }
                }
                int id = recipe.GetInstanceID();
                recipes.Add(new RecipeRow(id, recipe.guid?.guid, recipe.name, "meal", recipe.recipeType.ToString(), recipe.disabled, recipe.playerOnly, membershipAvailable ? known.Contains(id) : null, recipe.unlockCost, prerequisites.ToArray(), null, ReadAmount(recipe.output), inputs.ToArray()));
            }
            catch (Exception ex) { failures++; log("Could not inspect loaded meal recipe: " + ex.Message); }
        }

        foreach (var asset in ingredients)
        {
            try
            {
                var recipe = asset.Cast<Nivalis.CraftingSystem.IngredientRecipeDefinition>();
                List<InputRow> inputs = new();
                if (recipe.inputs != null)
                {
                    foreach (var input in recipe.inputs)
                    {
                        if (input == null) throw new InvalidOperationException("Ingredient recipe contains a missing input.");
                        inputs.Add(new InputRow(ReadItem(input.type), input.amount, null, null, Array.Empty<string>()));
                    }
                }
                // Meal-only fields are null here. A non-finite cooking time such as NaN becomes
                // null, while 2.5 stays 2.5.
                recipes.Add(new RecipeRow(recipe.GetInstanceID(), null, recipe.name, "ingredient", null, null, null, null, null, Array.Empty<RecipeReference>(), float.IsFinite(recipe.cookingTime) ? recipe.cookingTime : null, ReadAmount(recipe.output), inputs.ToArray()));
            }
            catch (Exception ex) { failures++; log("Could not inspect loaded ingredient recipe: " + ex.Message); }
        }

        // Every asset found is either added or counted as skipped, so Count plus Skipped equals
        // meals plus ingredients. Available is true as soon as any asset was found, even if all of
        // them were skipped.
        return new
        {
            CapturedAt = DateTimeOffset.Now,
            Scope = "Currently loaded meal and ingredient recipe definition assets, not an exhaustive catalog. Inputs are authored/default ingredients and exclude customized venue/runtime variants. Amounts preserve native recipe units.",
            Available = meals.Length + ingredients.Length > 0,
            Skipped = failures,
            Count = recipes.Count,
            KnownStateAvailable = membershipAvailable,
            KnownStateScope = "Known reflects membership in the existing MealDatabase discovery list for meal definitions only. Null means unavailable or not applicable; loaded does not mean known/unlocked.",
            Recipes = recipes.OrderBy(recipe => recipe.Kind, StringComparer.Ordinal).ThenBy(recipe => recipe.AssetName, StringComparer.Ordinal).ThenBy(recipe => recipe.InstanceId).ToArray()
        };
    }

    /// <summary>
    /// Returns null for a null item. AssetName comes from the Unity object name, and DisplayName
    /// comes from the item's own Name member.
    /// </summary>
    private static ItemReference ReadItem(Nivalis.InventorySystem.ItemType item) => item == null
        ? null
        : new ItemReference(item.GetInstanceID(), item.guid?.guid, item.name, item.Name);
    private static OutputRow ReadAmount(Nivalis.InventorySystem.ItemTypeAmount amount) => amount == null ? null : new OutputRow(ReadItem(amount.type), amount.amount);
    private sealed record ItemReference(int InstanceId, string Guid, string AssetName, string DisplayName);
    private sealed record RecipeReference(int InstanceId, string Guid, string AssetName);
    private sealed record InputRow(ItemReference Item, int Amount, string Slot, string ProcessingType, string[] AllowedTags);
    private sealed record OutputRow(ItemReference Item, int Amount);
    /// <summary>
    /// Nullable fields hold null when they do not apply to the recipe kind. The Raw fields keep the
    /// recipe's own units.
    /// </summary>
    private sealed record RecipeRow(int InstanceId, string Guid, string AssetName, string Kind, string RecipeType, bool? Disabled, bool? PlayerOnly, bool? Known, int? UnlockCostRaw, RecipeReference[] UnlockPrerequisites, float? CookingTimeRaw, OutputRow Output, InputRow[] Inputs);
}
