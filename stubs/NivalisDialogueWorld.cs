// Stand-in's dialogue loader: plain .NET code that turns the world file's dialogue keys into live game objects.
using System.Text.Json;
using Il2CppInterop.Runtime;
using Nivalis;
using Nivalis.Dialogue;
using Nivalis.Dialogue.ArticyImporter;
using Nivalis.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static StandIn.WorldJson;

namespace StandIn
{
    // Reads the world keys "dialogueTrees", "conversations" and "ambient" (Load) and a character's "dialogue" (Attach);
    // also holds the story variables and the lookups the dialogue objects make while the game runs.
    public static class Dialogues
    {
        public static readonly Dictionary<string, bool> Variables = new(StringComparer.Ordinal);
        static readonly Dictionary<string, Conversation> conversations = new(StringComparer.Ordinal);
        static readonly Dictionary<string, IDialogueTree> trees = new(StringComparer.Ordinal);

        public static void Load(JsonElement root)
        {
            Variables.Clear(); conversations.Clear(); trees.Clear();
            var manager = new GameObject("DialogueTreeProgressManager").AddComponent<DialogueTreeProgressManager>();
            var nodes = new Dictionary<string, IDialogue>(StringComparer.Ordinal);
            var links = new List<Action>();
            IDialogue Node(string id) => id == null ? null : nodes.TryGetValue(id, out var n) ? n : throw Bad($"Unknown dialogue node '{id}'.");
            Wrapper<IDialogue> Link(string id) => Wrapper<IDialogue>.Of(Node(id));

            foreach (var t in Items(root, "dialogueTrees"))
            {
                var id = Str(t, "id") ?? throw Bad("A dialogue tree needs an id.");
                foreach (var n in Items(t, "nodes")) nodes.Add(Str(n, "id") ?? throw Bad($"A node of tree '{id}' needs an id."), ReadNode(n, links, Link));
                var tree = new DialogueTree { articyGuid = id };
                links.Add(() =>
                {
                    tree.entryRoot = Link(Str(t, "entry"));
                    foreach (var loose in Items(t, "loose")) tree.looseRoots.Add(Link(loose.GetString()));
                });
                // The game indexes a tree by its name; the world file may name it by id or name.
                trees.Add(id, tree);
                if (Str(t, "name") is { } name) trees.TryAdd(name, tree);
                manager.AllDialogueTrees.Add(Str(t, "name") ?? id, tree);
            }
            foreach (var link in links) link();

            var arcs = new Dictionary<string, StoryArc>(StringComparer.Ordinal);
            var convJson = Items(root, "conversations").ToList();
            foreach (var c in convJson)
            {
                var id = Str(c, "id") ?? throw Bad("A conversation needs an id.");
                var conversation = conversations[id] = new Conversation
                {
                    guid = id, convName = Str(c, "name"), _Description_k__BackingField = Str(c, "description"),
                    speakerName = Str(c, "speaker"),
                    dialogueTree = Str(c, "tree") is { } tree ? Wrapper<IDialogueTree>.Of(trees.TryGetValue(tree, out var found) ? found : throw Bad($"Unknown dialogue tree '{tree}'.")) : null
                };
                StoryArc arc = null;
                if (c.TryGetProperty("arc", out var a) && Str(a, "id") is { } arcId && !arcs.TryGetValue(arcId, out arc))
                    arc = arcs[arcId] = new StoryArc { arcID = arcId, arcName = Str(a, "name") };
                manager._storyArcConversationsByArticyId.Add(id, new(conversation, arc));
            }
            foreach (var c in convJson)
                foreach (var t in Items(c, "transitions"))
                {
                    var to = Str(t, "to");
                    var transition = new ConversationTransition
                    {
                        leadsTo = new TransitionTarget
                        {
                            TargetPinID = Str(t, "pin"),
                            nextDialogue = to == null ? null : conversations.TryGetValue(to, out var next) ? new() { plainObj = next } : throw Bad($"Unknown conversation '{to}'.")
                        }
                    };
                    foreach (var check in Items(t, "conditions")) transition.checkers.Add(new DialogueCondition { script = check.GetString() });
                    conversations[Str(c, "id")].transitions.Add(transition);
                }

            foreach (var a in Items(root, "ambient"))
            {
                var conv = ScriptableObject.CreateInstance<BackgroundNPCConv>();
                conv.name = Str(a, "name") ?? Str(a, "technicalName") ?? "BackgroundConversation";
                conv.ArticyTechnicalName = Str(a, "technicalName");
                conv.speakers = Items(a, "speakers").Select(s => s.GetString()).ToArray();
                foreach (var l in Items(a, "lines"))
                    conv.textLines.Add(new() { Speaker = Str(l, "speaker"), Line = new() { Obj = new() { text = Str(l, "text") } } });
            }
            BuildUi();
        }

        // Gives a character whose json names "dialogue" (a tree or conversation id) the component that starts it.
        public static void Attach(GameObject character, JsonElement characterJson)
        {
            if (Str(characterJson, "dialogue") is not { } id) return;
            var tree = trees.TryGetValue(id, out var t) ? t : conversations.TryGetValue(id, out var c) ? c.dialogueTree?.Get() : null;
            character.AddComponent<StartDialogueInteraction>().currentDialogueTree.Value = tree ?? throw Bad($"Unknown dialogue '{id}' for {character.name}.");
        }

        static IDialogue ReadNode(JsonElement n, List<Action> links, Func<string, Wrapper<IDialogue>> link)
        {
            var type = Str(n, "type") ?? "line";
            IDialogue node = type switch
            {
                "line" => new DialogueWithChoices { speakerId = Str(n, "speaker"), text = Text(n, "text") },
                "condition" => new ConditionDialogueNode { condition = Condition(Str(n, "condition")) },
                "script" => new ScriptingDialogueObj { script = Str(n, "script") },
                _ => throw Bad($"Unknown dialogue node type '{type}'.")
            };
            node.articyGuid = Str(n, "id"); node.theName = Str(n, "name");
            if (node is DialogueWithChoices line) line.dialogueText = line.text?.TextTheyVersion;
            foreach (var a in Items(n, "actions"))
            {
                var kind = Str(a, "type");
                TriggeredAction action = kind switch
                {
                    "questAdder" => new QuestAdder { questId = Str(a, "quest") },
                    "questEnder" => new QuestEnder { questId = Str(a, "quest"), state = Enum.Parse<QuestState>(Str(a, "state") ?? "Completed", true) },
                    _ => throw Bad($"Unknown dialogue action '{kind}'.")
                };
                node.actionTriggers.Add(new() { plainObj = action });
            }
            links.Add(() =>
            {
                node.nextDialogue = link(Str(n, "next"));
                if (node is ConditionDialogueNode condition) condition.nextDialogueOnFalse = link(Str(n, "nextOnFalse"));
                if (node is DialogueWithChoices line)
                    foreach (var c in Items(n, "choices"))
                        line.choices.Add(new()
                        {
                            plainObj = new DialogueChoice
                            {
                                ArticyGUID = Str(c, "id"), choiceText = Text(c, "text"), nextDialogue = link(Str(c, "next")),
                                rawConditionScript = Str(c, "condition"), choiceCondition = Condition(Str(c, "condition"))
                            }
                        });
            });
            return node;
        }

        // "text": one string for every pronoun form, or { "he", "she", "they" }.
        static PronounVersionsString Text(JsonElement e, string key)
        {
            if (!e.TryGetProperty(key, out var v)) return null;
            if (v.ValueKind == JsonValueKind.String) return new() { TextHeVersion = v.GetString(), TextSheVersion = v.GetString(), TextTheyVersion = v.GetString() };
            return new() { TextHeVersion = Str(v, "he"), TextSheVersion = Str(v, "she"), TextTheyVersion = Str(v, "they") };
        }
        static DialogueCondition Condition(string script) => script == null ? null : new() { script = script };

        // ---- lookups made while the game runs
        internal static Person FindPerson(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Person>()))
                if (o.Cast<Person>() is var p && (p.articyTechnicalName == id || p.name == id)) return p;
            // A speaker who is no character in the scene (e.g. the player) still gets its own person.
            var made = ScriptableObject.CreateInstance<Person>();
            made.name = made.articyTechnicalName = id;
            return made;
        }

        // The name the window shows for a speaker: the character that person is, else the person asset's name.
        internal static string DisplayName(Person person)
        {
            if (person == null) return "";
            foreach (var c in Character.instances)
                if (c != null && c.NameDisplay is { } d && d != null && d.person == person) return c.name;
            return person.name;
        }

        internal static Quest FindQuest(string id)
        {
            if (id != null)
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Quest>()))
                    if (o.Cast<Quest>() is var q && (q.name == id || q.guid?.guid == id || q.ArticyQuestGuid == id)) return q;
            return null;
        }

        internal static bool QuestIs(string id, QuestState state)
        {
            if (!Singleton<QuestManager>.InstanceExist(out var m) || FindQuest(id) is not { } quest) return false;
            var key = QuestManager.KeyOf(quest);
            return (m._activeQuests.TryGetValue(key, out var q) || m._completedQuests.TryGetValue(key, out q)) && q.currentState == state;
        }

        internal static void Run(string script)
        {
            foreach (var statement in (script ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = statement.Split('=', 2, StringSplitOptions.TrimEntries);
                Variables[parts[0]] = parts.Length < 2 || bool.Parse(parts[1]);
            }
        }

        // Completes the active dialogue objectives that target one of the given tree/node guids: when the line is
        // reached, or (completeOnDialogueEnd) when the dialogue ended.
        internal static void Objectives(ICollection<string> guids, bool ended)
        {
            if (!Singleton<QuestManager>.InstanceExist(out var m)) return;
            foreach (var entry in m._activeQuests)
            {
                var list = entry.Value.ActiveSubQuests;
                for (var i = list.Count - 1; i >= 0; i--)
                    if (list[i].SubQuest?.TryCast<DialogueQuest>() is { } d && guids.Contains(d.dialogueArticyGuid) && (ended || !d.completeOnDialogueEnd))
                    {
                        var pair = list[i];
                        list.RemoveAt(i);
                        pair.Tracker?.Initialize(d, d.TargetCount, Array.Empty<SubQuest.ProgressDisplayInfo>());
                        if (pair.Tracker != null) pair.Tracker._State_k__BackingField = SubQuestState.Completed;
                        entry.Value.CompletedSubQuests.Add(pair);
                    }
            }
        }

        // ---- the dialogue window: a hidden panel at the bottom of its own overlay canvas
        static void BuildUi()
        {
            var canvas = Ui("Dialogue Canvas", null);
            var c = canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 10;
            var panel = Ui("DialogueUI", canvas.transform);
            panel.SetActive(false);
            Rect(panel, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 190), new Vector2(1200, 340));
            panel.AddComponent<Image>().color = new Color(.08f, .07f, .06f, .92f);
            var ui = panel.AddComponent<DialogueUI>();
            ui._canvasGroup = panel.AddComponent<CanvasGroup>();
            ui.requiresMouse = true;
            ui.speakerName = Label(panel.transform, "Speaker", new Vector2(0, 305), new Vector2(1140, 40), 30, TextAlignmentOptions.Left);
            ui.contentText = Label(panel.transform, "Content", new Vector2(0, 225), new Vector2(1140, 110), 26, TextAlignmentOptions.TopLeft);
            var choices = Ui("Choices", panel.transform);
            Rect(choices, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 100), new Vector2(1140, 180));
            ui.choiceRoot = choices.transform;
            panel.SetActive(true);
        }

        internal static GameObject Ui(string name, Transform parent)
        {
            var go = new GameObject(name, new[] { Il2CppType.Of<RectTransform>() });
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }
        internal static RectTransform Rect(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
        {
            var rt = go.transform.Cast<RectTransform>();
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.pivot = new Vector2(.5f, .5f);
            rt.anchoredPosition = position; rt.sizeDelta = size;
            return rt;
        }
        internal static TMP_Text Label(Transform parent, string name, Vector2 position, Vector2 size, float fontSize, TextAlignmentOptions alignment)
        {
            var go = Ui(name, parent);
            Rect(go, new Vector2(.5f, 0), new Vector2(.5f, 0), position, size);
            var text = go.AddComponent<TextMeshProUGUI>();
            text.fontSize = fontSize; text.color = Color.white; text.alignment = alignment; text.raycastTarget = false; text.text = "";
            return text;
        }

        // ---- JSON helpers
        static InvalidDataException Bad(string message) => new(message);
    }
}
