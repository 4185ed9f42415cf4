// Stand-in for the game's dialogue data (trees, nodes, story conversations, ambient talk): plain .NET code that lets the toolkit run without the game.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.Dialogue.ArticyImporter;
using Nivalis.Localization;
using UnityEngine;
using IL = Il2CppSystem.Collections.Generic;

namespace Nivalis.Localization
{
    // A line in the three pronoun forms of the player character; the stand-in shows the "they" form.
    public class PronounVersionsString : Il2CppSystem.Object
    {
        public string TextHeVersion, TextSheVersion, TextTheyVersion;
        public string Resolve() => TextTheyVersion ?? TextHeVersion ?? TextSheVersion ?? "";
    }
}

namespace Nivalis.Dialogue
{
    // A reference to a dialogue object: plain data in plainObj, a Unity asset in uObj.
    public class Wrapper<T> : Il2CppSystem.Object where T : Il2CppObjectBase
    {
        public T plainObj;
        public UnityEngine.Object uObj;
        public static Wrapper<T> Of(T value) => value == null ? null : value is UnityEngine.Object asset ? new() { uObj = asset } : new() { plainObj = value };
        public T Get() => plainObj ?? uObj?.TryCast<T>();
    }

    // A value that can change while the game runs (e.g. the tree a character will talk through next).
    public class ValueRef<T> : Il2CppSystem.Object { public T Value; }

    public abstract class IDialogueTree : Il2CppSystem.Object
    {
        internal abstract string Guid { get; }
        internal abstract IDialogue Root { get; }
    }

    public class DialogueTree : IDialogueTree
    {
        public string articyGuid;
        public Wrapper<IDialogue> entryRoot;
        public IL.List<Wrapper<IDialogue>> looseRoots = new();
        public Il2CppSystem.Object logicObj;
        internal override string Guid => articyGuid;
        internal override IDialogue Root => entryRoot?.Get() ?? logicObj?.TryCast<IDialogue>();
    }

    // A tree with no lines: a logic node that only checks conditions and triggers actions.
    public class LogicOnlyStoryTree : IDialogueTree
    {
        public string articyGuid;
        public Il2CppSystem.Object logicObj;
        internal override string Guid => articyGuid;
        internal override IDialogue Root => logicObj?.TryCast<IDialogue>();
    }

    public abstract class IDialogue : Il2CppSystem.Object
    {
        public string articyGuid, theName;
        public Wrapper<IDialogue> nextDialogue;
        public IL.List<Wrapper<TriggeredAction>> actionTriggers = new();
        // Runs the node's actions and returns where the dialogue goes on from it.
        internal virtual IDialogue Enter()
        {
            foreach (var action in actionTriggers) action?.Get()?.Trigger();
            return nextDialogue?.Get();
        }
    }

    // A spoken line with the player's replies.
    public class DialogueWithChoices : IDialogue
    {
        internal string speakerId;
        Person _speaker;
        public Person speaker => _speaker != null ? _speaker : _speaker = StandIn.Dialogues.FindPerson(speakerId);
        public PronounVersionsString text;
        public string dialogueText;
        public IL.List<Wrapper<DialogueChoice>> choices = new();
    }

    public class DialogueChoice : Il2CppSystem.Object
    {
        public string ArticyGUID, rawConditionScript;
        public PronounVersionsString choiceText;
        public Wrapper<IDialogue> nextDialogue;
        public bool invertCondition;
        public DialogueCondition choiceCondition;
        internal bool Enabled => choiceCondition == null || choiceCondition.Check() != invertCondition;
    }

    // Branches on its condition: nextDialogue when it holds, nextDialogueOnFalse when not.
    public class ConditionDialogueNode : IDialogue
    {
        public Wrapper<IDialogue> nextDialogueOnFalse;
        public DialogueCondition condition;
        internal override IDialogue Enter()
        {
            var next = base.Enter();
            return condition == null || condition.Check() ? next : nextDialogueOnFalse?.Get();
        }
    }

    // Runs its script ("name = true|false" sets a story variable) and its actions.
    public class ScriptingDialogueObj : IDialogue
    {
        public string script;
        internal override IDialogue Enter() { StandIn.Dialogues.Run(script); return base.Enter(); }
    }

    // A condition script: "quest:<id>" = that quest is active, "done:<id>" = completed, else a story variable;
    // "!" negates a term, "&&" joins terms.
    public class DialogueCondition : Il2CppSystem.Object
    {
        public string script;
        public bool Check() => (script ?? "").Split("&&").All(term => Test(term.Trim()));
        static bool Test(string term) =>
            term.StartsWith('!') ? !Test(term[1..].TrimStart())
            : term.StartsWith("quest:") ? StandIn.Dialogues.QuestIs(term[6..], QuestState.Active)
            : term.StartsWith("done:") ? StandIn.Dialogues.QuestIs(term[5..], QuestState.Completed)
            : term.Length == 0 || StandIn.Dialogues.Variables.GetValueOrDefault(term);
    }

    // Indexes the story: conversations by id (with their story arc) and every dialogue tree.
    public class DialogueTreeProgressManager : Singleton<DialogueTreeProgressManager>
    {
        public IL.Dictionary<string, Il2CppSystem.Tuple<Il2CppSystem.Object, Il2CppSystem.Object>> _storyArcConversationsByArticyId = new();
        public IL.Dictionary<string, IDialogueTree> AllDialogueTrees = new();

        // The tree the story goes on with once this one ended: the conversation's first transition whose checks all
        // pass (condition-only conversations pass straight on); null when none leads anywhere.
        internal IDialogueTree Next(IDialogueTree tree)
        {
            Conversation from = null;
            foreach (var entry in _storyArcConversationsByArticyId)
                if (entry.Value.Item1 is Conversation c && c.dialogueTree?.Get() == tree) from = c;
            for (var depth = 0; from != null && depth < 32; depth++)
            {
                var next = Follow(from);
                if (next == null || !next.isConditionNode) return next?.dialogueTree?.Get();
                from = next;
            }
            return null;
        }

        static Conversation Follow(Conversation from)
        {
            foreach (var t in from.transitions)
                if (t.checkers.All(check => check.Check()) && t.leadsTo?.nextDialogue?.Get() is Conversation next) return next;
            return null;
        }
    }

    // Background talk between characters: lines played as overhead chatter.
    public class BackgroundNPCConv : ScriptableObject
    {
        public string ArticyTechnicalName;
        public Il2CppStringArray speakers;
        public IL.List<TextLine> textLines = new();
        public class TextLine : Il2CppSystem.Object { public string Speaker; public LineRef Line; }
        public class LineRef : Il2CppSystem.Object { public LineText Obj; }
        public class LineText : Il2CppSystem.Object { public string text; }
    }
}

namespace Nivalis.Dialogue.ArticyImporter
{
    public class StoryArc : Il2CppSystem.Object { public string arcID, arcName; }

    // A story conversation: its tree and the transitions to the conversations that may follow it.
    public class Conversation : Il2CppSystem.Object
    {
        public string guid, convName, _Description_k__BackingField, speakerName;
        public bool isConditionNode;
        public Wrapper<IDialogueTree> dialogueTree;
        public IL.List<ConversationTransition> transitions = new();
    }

    public class ConversationTransition : Il2CppSystem.Object
    {
        public TransitionTarget leadsTo;
        public IL.List<DialogueCondition> checkers = new();
    }

    public class TransitionTarget : Il2CppSystem.Object
    {
        public Wrapper<Il2CppSystem.Object> nextDialogue;
        public string TargetPinID;
    }

    public abstract class TriggeredAction : Il2CppSystem.Object { public abstract void Trigger(); }

    // Starts its quest when the node runs.
    public class QuestAdder : TriggeredAction
    {
        internal string questId;
        Quest _quest;
        public Quest quest => _quest != null ? _quest : _quest = StandIn.Dialogues.FindQuest(questId);
        public override void Trigger() { if (quest != null && Singleton<QuestManager>.InstanceExist(out var m)) m.StartQuest(quest); }
    }

    // Ends its quest with the given state when the node runs.
    public class QuestEnder : TriggeredAction
    {
        internal string questId;
        Quest _quest;
        public Quest quest => _quest != null ? _quest : _quest = StandIn.Dialogues.FindQuest(questId);
        public QuestState state = QuestState.Completed;
        public override void Trigger() { if (quest != null && Singleton<QuestManager>.InstanceExist(out var m)) m.EndQuest(quest, state); }
    }
}
