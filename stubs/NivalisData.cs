// Stand-in for the game's items, inventories, recipes and quests: plain .NET code that lets the toolkit run without the game.
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using static StandIn.WorldJson;
using IL = Il2CppSystem.Collections.Generic;

namespace Nivalis
{
    /// <summary>
    /// Models the game's quests, items, inventories and meal recipes as plain data classes, and
    /// fills them from a JSON world description. GameData.Load first clears the item and tag tables
    /// and reads items, so that recipe, ingredient and inventory entries can then look items up by
    /// id. It then reads recipes and quests. AttachPlayer looks items up the same way, so it relies
    /// on an earlier Load. Meal prerequisites are resolved in a second pass, so they may name meals
    /// listed later. An unknown item, prerequisite, objective or enum name throws
    /// InvalidDataException. Runtime quests go into a new QuestManager only when the quests key
    /// holds an object. StartQuest and EndQuest move quests between its active and completed
    /// dictionaries, keyed by guid or asset name.
    /// </summary>
    public class AssetGuid : Il2CppSystem.Object { public string? guid; }

    public class Quest : ScriptableObject { public AssetGuid? guid; public string? ArticyQuestGuid, Title, Description; }
    public class CustomQuest : Quest { public IL.List<SubQuest>? subQuests; }

    public class SubQuest : Il2CppSystem.Object
    {
        public string? articyId, ProgressText, ProgressDescription;
        public int TargetCount;
        public class ProgressDisplayInfo : Il2CppSystem.Object { public string? Label; public object? Value; }
    }
    public class DialogueQuest : SubQuest { public string? dialogueArticyGuid; public bool completeOnDialogueEnd; }

    public static class QuestDatabase { public static IL.List<Quest>? _allItems; }

    public enum QuestState { NotStarted, Active, Completed, Failed }
    public enum SubQuestState { Inactive, Active, Completed, Paused, Failed }

    public class SubQuestTracker : Il2CppSystem.Object
    {
        public bool _IsInitialized_k__BackingField, _WasSkipped_k__BackingField;
        public SubQuestState _State_k__BackingField;
        public Il2CppReferenceArray<SubQuest.ProgressDisplayInfo> CurrentMultipleProgress = new(Array.Empty<SubQuest.ProgressDisplayInfo>());
        public SubQuest.ProgressDisplayInfo? CurrentProgress;

        // Multi-line progress as given; otherwise one line "count/target" labelled with the objective's text.
        public void Initialize(SubQuest definition, int count, SubQuest.ProgressDisplayInfo[] lines)
        {
            CurrentMultipleProgress = new(lines);
            CurrentProgress = new() { Label = definition.ProgressText, Value = $"{count}/{definition.TargetCount}" };
            _IsInitialized_k__BackingField = true;
        }
    }

    public class RuntimeQuest : Il2CppSystem.Object
    {
        public Quest? Quest;
        public QuestState currentState;
        public int QuestNumber;
        public bool pinned;
        public IL.List<SubQuestTrackerPair> ActiveSubQuests = new(), CompletedSubQuests = new(), PausedSubQuests = new();
        public class SubQuestTrackerPair : Il2CppSystem.Object { public SubQuest? SubQuest; public SubQuestTracker? Tracker; }
    }

    public class QuestManager : Singleton<QuestManager>
    {
        public IL.Dictionary<string, RuntimeQuest> _activeQuests = new(), _completedQuests = new();

        public static string KeyOf(Quest quest) => quest.guid?.guid ?? quest.name;

        // Starts a quest (no-op when it is already active): every objective of a CustomQuest gets a fresh tracker.
        public RuntimeQuest StartQuest(Quest quest)
        {
            var key = KeyOf(quest);
            if (_activeQuests.TryGetValue(key, out var running)) return running;
            var number = 1;
            foreach (var d in new[] { _activeQuests, _completedQuests }) foreach (var e in d) number = Math.Max(number, e.Value.QuestNumber + 1);
            var runtime = new RuntimeQuest { Quest = quest, currentState = QuestState.Active, QuestNumber = number };
            if (quest.TryCast<CustomQuest>()?.subQuests is { } subs)
                foreach (var sub in subs)
                {
                    var tracker = new SubQuestTracker { _State_k__BackingField = SubQuestState.Active };
                    tracker.Initialize(sub, 0, Array.Empty<SubQuest.ProgressDisplayInfo>());
                    runtime.ActiveSubQuests.Add(new RuntimeQuest.SubQuestTrackerPair { SubQuest = sub, Tracker = tracker });
                }
            _activeQuests.Add(key, runtime);
            return runtime;
        }

        // Ends an active quest with the given state and moves it to the completed quests; open objectives end with it.
        public void EndQuest(Quest quest, QuestState state)
        {
            var key = KeyOf(quest);
            if (!_activeQuests.TryGetValue(key, out var runtime)) return;
            _activeQuests.Remove(key);
            runtime.currentState = state;
            foreach (var list in new[] { runtime.ActiveSubQuests, runtime.PausedSubQuests })
            {
                foreach (var pair in list)
                {
                    if (pair.Tracker != null) pair.Tracker._State_k__BackingField = state == QuestState.Completed ? SubQuestState.Completed : SubQuestState.Failed;
                    runtime.CompletedSubQuests.Add(pair);
                }
                list.Clear();
            }
            _completedQuests[key] = runtime;
        }
    }
}

namespace Nivalis.InventorySystem
{
    public class ItemLocalization : Il2CppSystem.Object { public string? displayName, description; }
    public class ItemLocRef : Il2CppSystem.Object { public ItemLocalization? Obj; }

    public class ItemType : ScriptableObject
    {
        public AssetGuid? guid;
        public string? ArticyGuid;
        public ItemLocRef? locObjRef;
        public float basePrice;
        public bool isPlayerStorable, isUseable, isEquippable, isIngredient, isFurniture, isFish;
        public string Name => locObjRef?.Obj?.displayName ?? name;
    }

    public class ItemTypeAmount : Il2CppSystem.Object { public ItemType? type; public int amount; }
    public class ItemInstance : Il2CppSystem.Object { }
    public class ItemStack : Il2CppSystem.Object { public ItemType? _type; public IL.List<ItemInstance>? _instanceData; }
    public class ItemCollection : Il2CppSystem.Object { public IL.LinkedList<ItemStack>? _items; }

    public class PlayerInventory : MonoBehaviour
    {
        public ItemCollection? _items;
        public int _money;

        // Adds one new stack of count instances (stacks of one item type stay separate, as the game keeps them).
        public ItemStack AddStack(ItemType type, int count)
        {
            _items ??= new() { _items = new() };
            _items._items ??= new();
            var stack = new ItemStack { _type = type, _instanceData = new() };
            for (var i = 0; i < count; i++) stack._instanceData.Add(new ItemInstance());
            _items._items.AddLast(stack);
            return stack;
        }
    }
}

namespace Nivalis.CraftingSystem
{
    using Nivalis.InventorySystem;

    public enum RecipeType { Starter, Main, Dessert, Drink }
    public enum IngredientSlot { Base, Main, Side, Topping }
    public enum ProcessingType { None, Chopped, Boiled, Fried, Baked }

    public class TagText : Il2CppSystem.Object { public string? text; }
    public class TagTextRef : Il2CppSystem.Object { public TagText? Obj; }
    // The tag's own `name` is its localized label; the asset name is reached through UnityEngine.Object.
    public class IngredientTag : ScriptableObject { public new TagTextRef? name; }

    public class MealInput : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<IngredientTag>? AllowedTags;
        public ItemType? DefaultItem;
        public int Amount;
        public IngredientSlot Slot;
        public ProcessingType ProcessingType;
    }

    public class MealRecipeDefinition : ScriptableObject
    {
        public AssetGuid? guid;
        public IL.List<MealInput>? inputsNew;
        public IL.List<MealRecipeDefinition>? unlockPrerequisites;
        public RecipeType recipeType;
        public bool disabled, playerOnly;
        public int unlockCost;
        public ItemTypeAmount? output;
    }

    public class IngredientRecipeDefinition : ScriptableObject
    {
        public IL.List<ItemTypeAmount>? inputs;
        public float cookingTime;
        public ItemTypeAmount? output;
    }

    public class MealDatabase : ScriptableObject
    {
        public static MealDatabase? _Instance_k__BackingField;
        public IL.List<MealRecipeDefinition> knownRecipes = new();
    }
}

namespace StandIn
{
    using Nivalis;
    using Nivalis.CraftingSystem;
    using Nivalis.InventorySystem;

    // Reads the world keys "items", "recipes", "quests" (Load) and "inventory" (AttachPlayer).
    public static class GameData
    {
        static readonly Dictionary<string, ItemType> items = new(StringComparer.Ordinal);
        static readonly Dictionary<string, IngredientTag> tags = new(StringComparer.Ordinal);

        public static void Load(JsonElement root)
        {
            items.Clear(); tags.Clear();
            foreach (var e in Items(root, "items")) LoadItem(e);
            LoadRecipes(Get(root, "recipes"));
            LoadQuests(Get(root, "quests"));
        }

        public static void AttachPlayer(GameObject player, JsonElement root)
        {
            var json = Get(root, "inventory");
            if (json.ValueKind != JsonValueKind.Object) return;
            var inventory = player.AddComponent<PlayerInventory>();
            inventory._money = Int(json, "money");
            inventory._items = new() { _items = new() };
            foreach (var s in Items(json, "stacks")) inventory.AddStack(Item(Str(s, "item")), Int(s, "count", 1));
        }

        static void LoadItem(JsonElement e)
        {
            var flags = Items(e, "flags").Select(f => f.GetString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var item = Asset<ItemType>(Str(e, "id"));
            item.guid = Guid(e);
            item.ArticyGuid = Str(e, "articyGuid");
            item.basePrice = (float)Num(e, "price");
            if (Str(e, "displayName") is { } display)
                item.locObjRef = new() { Obj = new() { displayName = display, description = Str(e, "description") } };
            item.isPlayerStorable = flags.Contains("storable"); item.isUseable = flags.Contains("useable");
            item.isIngredient = flags.Contains("ingredient");
            item.isFurniture = flags.Contains("furniture"); item.isFish = flags.Contains("fish");
            items[item.name] = item;
        }

        static void LoadRecipes(JsonElement json)
        {
            if (Get(json, "tags") is { ValueKind: JsonValueKind.Object } tagTexts)
                foreach (var t in tagTexts.EnumerateObject()) Tag(t.Name).name = t.Value.ValueKind == JsonValueKind.String ? new() { Obj = new() { text = t.Value.GetString() } } : null;
            var meals = new Dictionary<string, MealRecipeDefinition>(StringComparer.Ordinal);
            var db = MealDatabase._Instance_k__BackingField = Asset<MealDatabase>("MealDatabase");
            var mealJson = Items(json, "meals").ToList();
            foreach (var e in mealJson)
            {
                var meal = Asset<MealRecipeDefinition>(Str(e, "id"));
                meals[meal.name] = meal;
                meal.guid = Guid(e);
                meal.recipeType = Enum<RecipeType>(e, "type");
                meal.playerOnly = Flag(e, "playerOnly");
                meal.unlockCost = Int(e, "unlockCost");
                meal.output = Amount(Get(e, "output"));
                meal.inputsNew = new();
                foreach (var i in Items(e, "inputs"))
                    meal.inputsNew.Add(new MealInput
                    {
                        DefaultItem = Item(Str(i, "item")), Amount = Int(i, "amount", 1),
                        Slot = Enum<IngredientSlot>(i, "slot"), ProcessingType = Enum<ProcessingType>(i, "processing"),
                        AllowedTags = new(Items(i, "tags").Select(t => Tag(t.GetString()!)).ToArray())
                    });
                if (Flag(e, "known")) db.knownRecipes.Add(meal);
            }
            // Prerequisites may name meals defined later in the list.
            foreach (var e in mealJson)
            {
                var meal = meals[Str(e, "id")!];
                meal.unlockPrerequisites = new();
                foreach (var p in Items(e, "prerequisites"))
                    meal.unlockPrerequisites.Add(meals.TryGetValue(p.GetString()!, out var pre) ? pre : throw new InvalidDataException($"Unknown prerequisite recipe '{p}'."));
            }
            foreach (var e in Items(json, "ingredients"))
            {
                var recipe = Asset<IngredientRecipeDefinition>(Str(e, "id"));
                recipe.cookingTime = (float)Num(e, "cookingTime");
                recipe.output = Amount(Get(e, "output"));
                recipe.inputs = new();
                foreach (var i in Items(e, "inputs")) recipe.inputs.Add(Amount(i)!);
            }
        }

        static void LoadQuests(JsonElement json)
        {
            var quests = new Dictionary<string, Quest>(StringComparer.Ordinal);
            QuestDatabase._allItems = new();
            foreach (var e in Items(json, "definitions"))
            {
                var objectives = Items(e, "objectives").ToList();
                Quest quest = objectives.Count > 0 ? Asset<CustomQuest>(Str(e, "id")) : Asset<Quest>(Str(e, "id"));
                quest.guid = Guid(e);
                quest.ArticyQuestGuid = Str(e, "articyGuid");
                quest.Title = Str(e, "title"); quest.Description = Str(e, "description");
                if (quest is CustomQuest custom)
                {
                    custom.subQuests = new();
                    foreach (var o in objectives)
                    {
                        SubQuest sub = Str(o, "dialogue") is { } target
                            ? new DialogueQuest { dialogueArticyGuid = target, completeOnDialogueEnd = Flag(o, "completeOnDialogueEnd") }
                            : new SubQuest();
                        sub.articyId = Str(o, "id"); sub.ProgressText = Str(o, "text");
                        sub.ProgressDescription = Str(o, "description"); sub.TargetCount = Int(o, "target", 1);
                        custom.subQuests.Add(sub);
                    }
                }
                QuestDatabase._allItems.Add(quest);
                quests[quest.name] = quest;
            }
            if (json.ValueKind != JsonValueKind.Object) return;
            var manager = new GameObject("QuestManager").AddComponent<QuestManager>();
            foreach (var (key, list) in new[] { ("active", manager._activeQuests), ("completed", manager._completedQuests) })
                foreach (var e in Items(json, key))
                {
                    var quest = Str(e, "quest") is { } id ? quests.GetValueOrDefault(id) : null;
                    var runtime = new RuntimeQuest
                    {
                        Quest = quest, QuestNumber = Int(e, "number"), pinned = Flag(e, "pinned"),
                        currentState = key == "active" ? QuestState.Active : QuestState.Completed
                    };
                    foreach (var o in Items(e, "objectives")) AddObjective(runtime, quest as CustomQuest, o);
                    list.Add((quest != null ? QuestManager.KeyOf(quest) : null) ?? throw new InvalidDataException("Runtime quest needs a key or a known quest."), runtime);
                }
        }

        static void AddObjective(RuntimeQuest runtime, CustomQuest? quest, JsonElement o)
        {
            var id = Str(o, "id");
            SubQuest? definition = null;
            if (quest?.subQuests != null) foreach (var s in quest.subQuests) if (s.articyId == id) definition = s;
            if (definition == null) throw new InvalidDataException($"Runtime objective '{id}' is not an objective of its quest.");
            var tracker = new SubQuestTracker();
            var state = Str(o, "list") ?? "active";
            tracker._State_k__BackingField = state == "completed" ? SubQuestState.Completed : state == "paused" ? SubQuestState.Paused : SubQuestState.Active;
            if (!o.TryGetProperty("initialized", out var init) || init.ValueKind == JsonValueKind.True)
                tracker.Initialize(definition, Int(o, "count"), Items(o, "progress").Select(p => new SubQuest.ProgressDisplayInfo
                {
                    Label = Str(p, "label"),
                    Value = Get(p, "value") is { ValueKind: JsonValueKind.Number } n ? n.GetDouble() : Str(p, "value")
                }).ToArray());
            var pair = new RuntimeQuest.SubQuestTrackerPair { SubQuest = definition, Tracker = tracker };
            (state switch { "completed" => runtime.CompletedSubQuests, "paused" => runtime.PausedSubQuests, _ => runtime.ActiveSubQuests }).Add(pair);
        }

        static T Asset<T>(string? name) where T : ScriptableObject, new() =>
            new() { name = name ?? throw new InvalidDataException($"A {typeof(T).Name} needs an id.") };
        static ItemType Item(string? id) => id != null && items.TryGetValue(id, out var item) ? item : throw new InvalidDataException($"Unknown item '{id}'.");
        static IngredientTag Tag(string id)
        {
            if (tags.TryGetValue(id, out var tag)) return tag;
            tag = new IngredientTag();
            ((UnityEngine.Object)tag).name = id;
            return tags[id] = tag;
        }
        static ItemTypeAmount? Amount(JsonElement e) => e.ValueKind == JsonValueKind.Object ? new() { type = Item(Str(e, "item")), amount = Int(e, "amount", 1) } : null;
        static AssetGuid? Guid(JsonElement e) => Str(e, "guid") is { } g ? new() { guid = g } : null;

        static T Enum<T>(JsonElement e, string key) where T : struct, System.Enum =>
            Str(e, key) is not { } text ? default : System.Enum.TryParse<T>(text, true, out var value) ? value : throw new InvalidDataException($"'{Str(e, key)}' is no {typeof(T).Name}.");
    }
}
