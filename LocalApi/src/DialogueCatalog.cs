/*
 * Builds a read-only catalog of dialogue definitions from three sources: the progress manager's
 * conversation index, its tree index, and loaded BackgroundNPCConv objects. Capture turns each
 * into a Source record and drops trees already reached through a conversation. It then filters by
 * the query, sorts by Id and pages the result. Quest references come from DialogueQuest objectives
 * on CustomQuest objects and from QuestAdder/QuestEnder actions on nodes that Walk reaches
 * breadth-first, up to NodeLimit nodes. Failures on single items raise a shared skipped counter
 * and are logged, so the capture still returns.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis;
using Nivalis.Dialogue;
using Nivalis.Dialogue.ArticyImporter;
using UnityEngine;

namespace NivalisModdingToolkit;

/// <summary>Read-only dialogue definition diagnostics from the game's existing loaded asset indexes.</summary>
internal static class DialogueCatalog {
    /// <summary>
    /// Caps both the nodes Walk collects for one source and the ambient lines ReadGraph emits.
    /// Reaching the cap marks the graph Truncated, and then it is not Complete.
    /// </summary>
    private const int NodeLimit = 1000;

    /// <summary>
    /// The result is an anonymous object meant for serialization. Per-item failures from the three
    /// source loops, from ReadObjectiveLinks and from Walk all add to skipped through the local
    /// Skip function or the ref parameter.
    /// </summary>
    public static object Capture(DialogueQuery query, Action<string> log) {
        int skipped = 0;
        var sources = new List<Source>();
        // Holds native pointers of trees attached to a conversation, so the tree-index pass does
        // not list the same tree a second time as standalone.
        var seenTrees = new HashSet<nint>();
        // Maps a conversation's native pointer to its index key, so ReadTransitions can report a
        // target with the same Id the catalog uses for it.
        var treeIds = new Dictionary<nint, string>();
        // Without a progress manager both indexes stay null and only ambient objects contribute.
        // Available then depends only on whether any were found.
        var progress = DialogueTreeProgressManager.InstanceExist(out var progressManager);
        var conversationIndex = progress ? progressManager._storyArcConversationsByArticyId : null;
        var treeIndex = progress ? progressManager.AllDialogueTrees : null;

        if (conversationIndex != null) {
            foreach (var entry in conversationIndex) {
                try {
                    // An entry whose first item is not a Conversation is counted as skipped but
                    // not logged.
                    var conversation = entry.Value.Item1?.TryCast<Conversation>();
                    if (conversation == null) {
                        skipped++;
                        continue;
                    }

                    var storyArc = entry.Value.Item2?.TryCast<StoryArc>();
                    var tree = Unwrap(conversation.dialogueTree);
                    if (tree != null) seenTrees.Add(tree.Pointer);
                    treeIds[conversation.Pointer] = entry.Key;
                    sources.Add(new(
                        entry.Key, "articy", "story", conversation.convName,
                        conversation._Description_k__BackingField, Names(conversation.speakerName),
                        storyArc?.arcID, storyArc?.arcName, TreeId(tree), tree, conversation,
                        null));
                } catch (Exception error) { Skip("conversation " + entry.Key, error); }
            }
        }

        if (treeIndex != null) {
            foreach (var entry in treeIndex) {
                try {
                    var tree = entry.Value;
                    // A tree already attached to a conversation is passed over without counting it
                    // as skipped.
                    if (tree == null || seenTrees.Contains(tree.Pointer)) continue;
                    var articyId = TreeId(tree);
                    var indexedId = EmptyToNull(entry.Key);
                    // The Id prefers the tree's articy guid, then a non-blank index key, then the
                    // pointer in hex, for example "runtime-tree:1a2b". IdKind follows the same
                    // order, and a pointer-based Id only identifies the tree within the current
                    // session.
                    var id = articyId ?? indexedId ?? $"runtime-tree:{tree.Pointer.ToInt64():x}";
                    sources.Add(new(
                        id, articyId != null ? "articy" : indexedId != null ? "runtime-key" : "session-instance",
                        "standalone", indexedId ?? NativeType(tree), null, Array.Empty<string>(), null, null,
                        articyId, tree, null, null));
                } catch (Exception error) { Skip("dialogue tree " + entry.Key, error); }
            }
        }

        // Returns the objects of this type that are currently loaded, so ambient conversations in
        // unloaded bundles are absent.
        var ambientArray = Resources.FindObjectsOfTypeAll(Il2CppType.Of<BackgroundNPCConv>());
        foreach (var value in ambientArray) {
            try {
                var ambient = value.Cast<BackgroundNPCConv>();
                var technicalName = EmptyToNull(ambient.ArticyTechnicalName);
                // The Id and IdKind come from the technical name when it is not blank. Otherwise
                // they fall back to the Unity instance id, which is only meaningful within this
                // session.
                sources.Add(new(
                    technicalName == null ? $"ambient-instance:{ambient.GetInstanceID()}" : "ambient:" + technicalName,
                    technicalName == null ? "session-instance" : "ambient-technical-name", "ambient",
                    technicalName ?? ambient.name, null,
                    ambient.speakers == null ? Array.Empty<string>() : ambient.speakers.ToArray(), null, null, null,
                    null, null, ambient));
            } catch (Exception error) { Skip("ambient conversation", error); }
        }

        // Read even without a quest filter, because summaries still report objective references
        // that target a conversation or tree id directly.
        var objectiveLinks = ReadObjectiveLinks(log, ref skipped);
        // Ordinal sorting by Id keeps the order and therefore the Offset/Limit pages consistent
        // between calls over the same sources.
        var sorted = sources
            .Where(source => Matches(source, query))
            .OrderBy(source => source.Id, StringComparer.Ordinal)
            .ToList();
        Dictionary<string, QuestLink[]> questMatches = new(StringComparer.Ordinal);
        var questFilterComplete = skipped == 0;
        // The quest filter has to walk every source that passed Matches, not just the requested
        // page, because a quest may be linked only from an inner node.
        if (query.QuestId != null) {
            var requested = objectiveLinks.Where(link =>
                Same(link.QuestId, query.QuestId) || Same(link.QuestArticyId, query.QuestId)).ToArray();
            sorted = sorted.Where(source => {
                var link = Walk(source, log, ref skipped);
                // A truncated walk or one with unsupported types may have missed nodes that carry
                // quest links, so the filter result is then reported as incomplete.
                questFilterComplete &= !link.Truncated && link.UnsupportedTypes.Length == 0;
                // Objective links are pre-filtered to the requested quest in the requested array,
                // while action links are filtered here. The quest id is compared against both the
                // quest guid and the articy quest guid.
                var links = MatchObjectives(source, requested, link).Concat(ReadQuestActionLinks(link).Where(action =>
                    Same(action.QuestId, query.QuestId) || Same(action.QuestArticyId, query.QuestId))).ToArray();
                questMatches[source.Id] = links;
                return links.Length > 0;
            }).ToList();
        }
        // Paging applies after the quest filter. For example, Offset 20 and Limit 10 over 25
        // sorted sources give 5 rows, and HasMore is false because 30 is not less than 25.
        var selected = sorted.Skip(query.Offset).Take(query.Limit);
        var list = new List<object>();
        foreach (var source in selected) {
            try {
                // Without IncludeNodes the graph is null. MatchObjectives then compares only
                // conversation and tree ids, and ReadQuestActionLinks returns nothing. When the
                // quest filter already ran, the walk is repeated here because only its links were
                // kept.
                var graph = query.IncludeNodes ? Walk(source, log, ref skipped) : null;
                // Reuse the links already computed by the quest filter.
                var matchedLinks = questMatches.TryGetValue(source.Id, out var stored) ? stored
                    : MatchObjectives(source, objectiveLinks, graph).Concat(ReadQuestActionLinks(graph)).ToArray();
                list.Add(new {
                    Id = source.Id, IdKind = source.IdKind, Kind = source.Kind, Name = source.Name,
                    Description = source.Description, IsConditionNode = source.Conversation?.isConditionNode,
                    SpeakerTechnicalNames = source.SpeakerTechnicalNames, StoryArcId = source.StoryArcId,
                    StoryArcName = source.StoryArcName, TreeId = source.TreeId, QuestReferences = matchedLinks,
                    NextConversations = ReadTransitions(source.Conversation, treeIds),
                    Graph = graph == null ? null : ReadGraph(source, graph)
                });
            } catch (Exception error) { Skip("catalog row " + source.Id, error); }
        }

        // HasMore adds Offset and Limit as long so the sum cannot overflow int when a large Limit
        // is requested.
        return new {
            CapturedAt = DateTimeOffset.Now,
            Scope = "All definitions in DialogueTreeProgressManager's existing conversation/tree indexes plus currently loaded BackgroundNPCConv assets. Not guaranteed to include unloaded bundles; no playability/condition evaluation.",
            Available = conversationIndex != null || treeIndex != null || ambientArray.Length > 0,
            Skipped = skipped, CatalogCount = sources.Count, Total = sorted.Count, Offset = query.Offset,
            Limit = query.Limit, Count = list.Count, HasMore = (long)query.Offset + query.Limit < sorted.Count,
            QuestReferenceScope = "Explicit CustomQuest DialogueQuest objective references and QuestAdder/QuestEnder node actions. Summaries include root objective references; includeNodes or questId also traverses node objectives and quest actions. Does not infer relationships by names or script text.",
            QuestFilterComplete = questFilterComplete, IncludeNodes = query.IncludeNodes, Conversations = list
        };

        // A local function so it can increment the captured skipped local and use the caller's log
        // delegate.
        void Skip(string subject, Exception error) {
            skipped++;
            log("Could not inspect " + subject + ": " + error.Message);
        }
    }

    /// <summary>
    /// A null filter always passes, and Kind "all" disables the kind check. Id must match exactly,
    /// while Speaker and Search match substrings; all comparisons ignore case. Search looks only at
    /// Id, Name, Description and StoryArcName.
    /// </summary>
    private static bool Matches(Source source, DialogueQuery query) =>
        (query.Kind == "all" || source.Kind == query.Kind) &&
        (query.Id == null || Same(source.Id, query.Id)) &&
        (query.Speaker == null || source.SpeakerTechnicalNames.Any(name => Contains(name, query.Speaker))) &&
        (query.Search == null || Contains(source.Id, query.Search) || Contains(source.Name, query.Search) ||
            Contains(source.Description, query.Search) || Contains(source.StoryArcName, query.Search));

    /// <summary>
    /// Quests from QuestDatabase and loaded CustomQuest objects are merged by Unity instance id, so
    /// a quest found both ways contributes links once.
    /// </summary>
    private static ObjectiveLink[] ReadObjectiveLinks(Action<string> log, ref int skipped)
    {
        var links = new List<ObjectiveLink>();
        Dictionary<int, Quest> quests = new();
        if (QuestDatabase._allItems != null)
            foreach (var quest in QuestDatabase._allItems)
                if (quest != null) quests[quest.GetInstanceID()] = quest;
        var custom = Resources.FindObjectsOfTypeAll(Il2CppType.Of<CustomQuest>());
        foreach (var value in custom)
        {
            var quest = value.Cast<CustomQuest>();
            quests[quest.GetInstanceID()] = quest;
        }
        foreach (var loadedQuest in quests.Values)
            try
            {
                var quest = loadedQuest.TryCast<CustomQuest>();
                // Only CustomQuest objects that have subQuests can produce links. Within them,
                // only DialogueQuest entries with a non-blank dialogueArticyGuid count, and that
                // guid becomes the link's TargetId.
                if (quest?.subQuests == null) continue;
                foreach (var value in quest.subQuests)
                {
                    var sub = value?.TryCast<DialogueQuest>();
                    if (sub == null || string.IsNullOrWhiteSpace(sub.dialogueArticyGuid)) continue;
                    links.Add(new(
                        loadedQuest.guid?.guid, loadedQuest.ArticyQuestGuid, loadedQuest.name,
                        sub.articyId, sub.dialogueArticyGuid, sub.completeOnDialogueEnd));
                }
            }
            catch (Exception error)
            {
                // A failure abandons the rest of this quest's sub-quests, but the remaining quests
                // are still read.
                skipped++;
                log("Could not inspect quest dialogue references: " + error.Message);
            }
        return links.ToArray();
    }

    /// <summary>
    /// Each objective becomes a QuestLink when its target matches the source. Matches are joined
    /// with "+", so a target equal to both the conversation Id and the tree id gives
    /// "conversation+tree".
    /// </summary>
    private static QuestLink[] MatchObjectives(
        Source source, ObjectiveLink[] links, WalkResult? walk)
    {
        // With no walk the set stays null, so a node match is never reported and only conversation
        // and tree matches remain.
        HashSet<string>? nodeIds = walk == null
            ? null : new(walk.Nodes.Select(NodeId), StringComparer.OrdinalIgnoreCase);
        return links.Select(link => {
            List<string> kinds = new();
            // The conversation check needs a Conversation, because only story sources use the
            // conversation's articy key as their Id.
            if (source.Conversation != null && Same(link.TargetId, source.Id)) kinds.Add("conversation");
            if (Same(link.TargetId, source.TreeId)) kinds.Add("tree");
            if (nodeIds?.Contains(link.TargetId) == true) kinds.Add("node");
            var kind = string.Join("+", kinds);
            return kinds.Count == 0 ? null : new QuestLink(
                link.QuestId, link.QuestArticyId, link.QuestName, link.ObjectiveId,
                "dialogue-objective", kind, link.TargetId, link.CompleteOnDialogueEnd);
        }).Where(link => link != null).Cast<QuestLink>().ToArray();
    }

    /// <summary>Returns definitive game node links to quests.</summary>
    private static QuestLink[] ReadQuestActionLinks(WalkResult? walk)
    {
        // Each node's triggers come from the first of the three node types it casts to. A
        // QuestEnder produces "quest-end" with its state; a QuestAdder produces "quest-start" with
        // no state.
        List<QuestLink> links = new();
        if (walk == null) return links.ToArray();
        foreach (var node in walk.Nodes)
        {
            var wrappers = node.TryCast<DialogueWithChoices>()?.actionTriggers
                ?? node.TryCast<ConditionDialogueNode>()?.actionTriggers
                ?? node.TryCast<ScriptingDialogueObj>()?.actionTriggers;
            if (wrappers != null)
                foreach (var action in wrappers)
                {
                    var triggered = Unwrap(action);
                    var ender = triggered?.TryCast<QuestEnder>();
                    var quest = triggered?.TryCast<QuestAdder>()?.quest ?? ender?.quest;
                    if (quest == null) continue;
                    links.Add(new(
                        quest.guid?.guid, quest.ArticyQuestGuid, quest.name, null,
                        ender == null ? "quest-start" : "quest-end", "node", NodeId(node), null,
                        ender?.state.ToString()));
                }
        }
        return links.ToArray();
    }

    /// <summary>
    /// Each non-null transition becomes a row. The target is the catalog Id when the next
    /// conversation is in treeIds, otherwise its guid, and null when the next dialogue is not a
    /// Conversation. HasConditions is true only when there is at least one checker.
    /// </summary>
    private static object[] ReadTransitions(
        Conversation? conversation, Dictionary<nint, string> treeIds)
    {
        var list = new List<object>();
        var transitions = conversation?.transitions;
        if (transitions == null) return list.ToArray();
        foreach (var transition in transitions) {
            if (transition == null) continue;
            var next = Unwrap(transition.leadsTo?.nextDialogue)?.TryCast<Conversation>();
            list.Add(new {
                TargetId = next == null ? null : treeIds.GetValueOrDefault(next.Pointer) ?? next.guid,
                TargetPinId = transition.leadsTo?.TargetPinID,
                HasConditions = transition.checkers != null && transition.checkers.Count > 0
            });
        }
        return list.ToArray();
    }

    /// <summary>
    /// Breadth-first traversal from the tree's roots that follows next, false-branch and choice
    /// links. Sources without a tree, such as ambient ones, return an empty result. An unrecognised
    /// tree type is recorded as unsupported and yields no nodes.
    /// </summary>
    private static WalkResult Walk(Source source, Action<string> log, ref int skipped) {
        var queue = new Queue<IDialogue>();
        var roots = new List<string>();
        var visited = new HashSet<nint>();
        var nodes = new List<IDialogue>();
        var unsupported = new HashSet<string>();

        // Prefer Nivalis's own tree abstraction: it covers both standard, loose and logic-only roots.
        if (source.Tree?.TryCast<DialogueTree>() is { } articyTree) {
            Enqueue(Unwrap(articyTree.entryRoot), queue, roots, visited);
            if (articyTree.looseRoots != null)
                foreach (var value in articyTree.looseRoots)
                    Enqueue(Unwrap(value), queue, roots, visited);
            Enqueue(articyTree.logicObj?.TryCast<IDialogue>(), queue, roots, visited);
        } else if (source.Tree?.TryCast<LogicOnlyStoryTree>() is { } logicOnly) {
            Enqueue(logicOnly.logicObj?.TryCast<IDialogue>(), queue, roots, visited);
        } else if (source.Tree != null) unsupported.Add(NativeType(source.Tree));

        // Stops once NodeLimit nodes are collected. Any entries still queued make the result
        // Truncated.
        while (queue.Count > 0 && nodes.Count < NodeLimit) {
            var node = queue.Dequeue();
            // A node can be queued twice before its first visit, for example when two choices lead
            // to the same line. This second check keeps it from being listed twice.
            if (!visited.Add(node.Pointer)) continue;
            nodes.Add(node);
            try {
                if (node.TryCast<DialogueWithChoices>() is { } dialogue) {
                    // Choices that are not DialogueChoice are recorded as unsupported and not
                    // followed, so nodes behind them are not reached.
                    Enqueue(Unwrap(dialogue.nextDialogue), queue, visited);
                    if (dialogue.choices != null)
                        foreach (var wrapper in dialogue.choices) {
                            var choice = Unwrap(wrapper);
                            if (choice?.TryCast<DialogueChoice>() is { } normal)
                                Enqueue(Unwrap(normal.nextDialogue), queue, visited);
                            else if (choice != null) unsupported.Add(NativeType(choice));
                        }
                } else if (node.TryCast<ConditionDialogueNode>() is { } condition) {
                    Enqueue(Unwrap(condition.nextDialogue), queue, visited);
                    Enqueue(Unwrap(condition.nextDialogueOnFalse), queue, visited);
                } else if (node.TryCast<ScriptingDialogueObj>() is { } scripted) {
                    Enqueue(Unwrap(scripted.nextDialogue), queue, visited);
                } else unsupported.Add(NativeType(node));
            } catch (Exception error) {
                // The node stays in the result, but its type is marked unsupported so the graph is
                // reported as incomplete.
                skipped++;
                unsupported.Add(NativeType(node));
                log("Could not inspect links in dialogue " + source.Id + ": " + error.Message);
            }
        }
        // Roots are de-duplicated because Enqueue records a root even when it was already queued.
        // Unsupported types are sorted so the output is deterministic.
        return new(roots.Distinct().ToArray(), nodes, queue.Count > 0,
            unsupported.OrderBy(value => value).ToArray());
    }

    /// <summary>
    /// Ambient conversations ignore the walk and become a linear chain of lines. For 3 lines the
    /// ids are line/0 to line/2, each NextId pointing to the next and the last one null. StableId
    /// is false because the ids depend on position.
    /// </summary>
    private static object ReadGraph(Source source, WalkResult walk) {
        var elements = new List<object>();
        if (source.Ambient != null) {
            var lines = source.Ambient.textLines;
            var count = lines?.Count ?? 0;
            for (var i = 0; i < Math.Min(count, NodeLimit); i++) {
                var line = lines![i];
                elements.Add(new {
                    Id = source.Id + "/line/" + i, StableId = false, Type = "ambient-line",
                    Speaker = line.Speaker, Text = line.Line?.Obj?.text,
                    NextId = i + 1 < count ? source.Id + "/line/" + (i + 1) : null
                });
            }
            return new {
                RootIds = count > 0 ? new[] { source.Id + "/line/0" } : Array.Empty<string>(),
                NodeLimit = NodeLimit, Truncated = count > NodeLimit, UnsupportedTypes = Array.Empty<string>(),
                Complete = count <= NodeLimit, Nodes = elements
            };
        }

        // Each node is cast to all three known types, and a field the node's type lacks stays
        // null.
        foreach (var node in walk.Nodes) {
            var dialogue = node.TryCast<DialogueWithChoices>();
            var condition = node.TryCast<ConditionDialogueNode>();
            var scripted = node.TryCast<ScriptingDialogueObj>();
            var choices = new List<object>();
            if (dialogue?.choices != null)
                foreach (var wrapper in dialogue.choices) {
                    var choice = Unwrap(wrapper)?.TryCast<DialogueChoice>();
                    if (choice == null) continue;
                    // A choice without an articy guid gets a pointer-based id, which is why
                    // StableId depends on the guid being present.
                    var articyId = EmptyToNull(choice.ArticyGUID);
                    choices.Add(new {
                        Id = articyId ?? "runtime-choice:" + choice.Pointer.ToInt64().ToString("x"),
                        StableId = articyId != null, Text = TextVersions(choice.choiceText),
                        NextId = NodeId(Unwrap(choice.nextDialogue)), ConditionScript = choice.rawConditionScript,
                        choice.invertCondition, HasCondition = choice.choiceCondition != null
                    });
                }
            // Triggers come from whichever of the three node types matched, in the same order
            // ReadQuestActionLinks uses.
            var actions = ReadActions(dialogue?.actionTriggers ?? condition?.actionTriggers ?? scripted?.actionTriggers);
            // Ids starting with "runtime:" come from native pointers and are not stable across
            // sessions. NextId is null when there is no next node, because NodeId passes null
            // through.
            elements.Add(new {
                Id = NodeId(node), StableId = !NodeId(node).StartsWith("runtime:", StringComparison.Ordinal),
                Type = NativeType(node), Name = dialogue?.theName ?? condition?.theName ?? scripted?.theName,
                Speaker = dialogue?.speaker == null ? null : dialogue.speaker.articyTechnicalName,
                Text = TextVersions(dialogue?.text), LegacyText = dialogue?.dialogueText,
                NextId = NodeId(Unwrap(dialogue?.nextDialogue ?? condition?.nextDialogue ?? scripted?.nextDialogue)),
                FalseNextId = NodeId(Unwrap(condition?.nextDialogueOnFalse)),
                HasCondition = condition != null, Choices = choices, Actions = actions
            });
        }
        // Complete requires both a walk under the node limit and no unsupported types, since
        // either means some links may be missing.
        return new {
            RootIds = walk.RootIds, NodeLimit = NodeLimit, Truncated = walk.Truncated,
            UnsupportedTypes = walk.UnsupportedTypes,
            Complete = !walk.Truncated && walk.UnsupportedTypes.Length == 0, Nodes = elements
        };
    }

    /// <summary>
    /// Lists every non-null action by its short IL2CPP type name. Quest fields are filled only for
    /// QuestAdder and QuestEnder, and the state only for QuestEnder.
    /// </summary>
    private static object[] ReadActions(
        Il2CppSystem.Collections.Generic.List<Wrapper<TriggeredAction>>? wrappers) {
        var list = new List<object>();
        if (wrappers == null) return list.ToArray();
        foreach (var wrapper in wrappers) {
            var action = Unwrap(wrapper);
            if (action == null) continue;
            var ender = action.TryCast<QuestEnder>();
            var quest = action.TryCast<QuestAdder>()?.quest ?? ender?.quest;
            list.Add(new {
                Type = action.GetIl2CppType().Name,
                QuestId = quest?.guid?.guid, QuestArticyId = quest?.ArticyQuestGuid, QuestState = ender?.state.ToString()
            });
        }
        return list.ToArray();
    }

    /// <summary>
    /// The full IL2CPP runtime type name, used as a fallback Name and as the label for unsupported
    /// types.
    /// </summary>
    private static string NativeType(Il2CppObjectBase value) =>
        value.Cast<Il2CppSystem.Object>().GetIl2CppType().FullName!;

    /// <summary>
    /// Prefers the plain object and otherwise casts the Unity object; TryCast yields null when the
    /// type does not match.
    /// </summary>
    private static T? Unwrap<T>(Wrapper<T>? wrapper) where T : Il2CppObjectBase =>
        wrapper?.plainObj ?? wrapper?.uObj?.TryCast<T>();

    /// <summary>
    /// Null when the tree is neither known tree type or its guid is blank.
    /// </summary>
    private static string? TreeId(IDialogueTree? tree) =>
        EmptyToNull(tree?.TryCast<DialogueTree>()?.articyGuid ?? tree?.TryCast<LogicOnlyStoryTree>()?.articyGuid);

    /// <summary>
    /// The articy guid of one of the three node types, otherwise "runtime:" plus the pointer in
    /// hex. A null node yields null despite the non-nullable return type.
    /// </summary>
    private static string NodeId(IDialogue? node) =>
        EmptyToNull(node?.TryCast<DialogueWithChoices>()?.articyGuid ?? node?.TryCast<ConditionDialogueNode>()?.articyGuid
            ?? node?.TryCast<ScriptingDialogueObj>()?.articyGuid)
        ?? (node == null ? null! : $"runtime:{node.Pointer.ToInt64():x}");

    /// <summary>
    /// Returns the three pronoun variants of a localised text, or null when there is no text.
    /// </summary>
    private static object? TextVersions(Nivalis.Localization.PronounVersionsString? text) =>
        text == null ? null : new { He = text.TextHeVersion, She = text.TextSheVersion, They = text.TextTheyVersion };

    /// <summary>
    /// Whitespace-only strings count as missing throughout the catalog.
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
    private static string[] Names(string? name) => EmptyToNull(name) is { } value ? new[] { value } : Array.Empty<string>();
    /// <summary>
    /// Null never matches anything, even another null, and the comparison ignores case.
    /// </summary>
    private static bool Same(string? left, string? right) => left != null && right != null &&
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    private static bool Contains(string? text, string value) =>
        text?.Contains(value, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Records the node as a root even if it was already visited, which is why Walk de-duplicates
    /// roots.
    /// </summary>
    private static void Enqueue(IDialogue? node, Queue<IDialogue> queue, List<string> roots, HashSet<nint> visited) {
        if (node == null) return;
        roots.Add(NodeId(node));
        Enqueue(node, queue, visited);
    }
    /// <summary>
    /// Skips nodes that were already visited, although a node that is queued but not yet visited
    /// can be queued again.
    /// </summary>
    private static void Enqueue(IDialogue? node, Queue<IDialogue> queue, HashSet<nint> visited) {
        if (node != null && !visited.Contains(node.Pointer)) queue.Enqueue(node);
    }

    /// <summary>
    /// Story sources carry a Conversation and usually a Tree, standalone sources only a Tree, and
    /// ambient sources only Ambient.
    /// </summary>
    private sealed record Source(
        string Id, string IdKind, string Kind, string? Name, string? Description, string[] SpeakerTechnicalNames,
        string? StoryArcId, string? StoryArcName, string? TreeId, IDialogueTree? Tree, Conversation? Conversation,
        BackgroundNPCConv? Ambient);
    private sealed record WalkResult(string[] RootIds, List<IDialogue> Nodes, bool Truncated, string[] UnsupportedTypes);
    /// <summary>
    /// TargetId holds the DialogueQuest's dialogueArticyGuid, which MatchObjectives compares with
    /// conversation, tree and node ids.
    /// </summary>
    private sealed record ObjectiveLink(
        string? QuestId, string? QuestArticyId, string? QuestName, string? ObjectiveId,
        string TargetId, bool CompleteOnDialogueEnd);
    /// <summary>Directed quest reference derived from a dialogue document.</summary>
    private sealed record QuestLink(
        string? QuestId, string? QuestArticyId, string? QuestName, string? ObjectiveId,
        string RelationKind, string TargetKind, string TargetId,
        bool? CompleteOnDialogueEnd, string? QuestState = null);
}
