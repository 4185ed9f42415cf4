// Stand-in for the game's dialogue window and talk interaction: plain .NET code that lets the toolkit run without the game.
using Nivalis.Dialogue.ArticyImporter;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IL = Il2CppSystem.Collections.Generic;

namespace Nivalis.Dialogue
{
    // What the window shows at one step: the line, its tree, the replies and whose dialogue it is.
    public class DialogueStepData : Il2CppSystem.Object
    {
        public IDialogue Dialogue;
        public IDialogueTree DialogueTree;
        public IL.List<DialogueChoiceData> Choices = new();
        public Person Character;
        public bool IsMessage;
    }

    public class DialogueChoiceData : Il2CppSystem.Object { public string articyID, Text; public bool Enabled; }

    // One reply button of the window.
    public class DialogueChoiceUI : MonoBehaviour
    {
        public int _choiceIndex;
        public Button button;
        public TMP_Text choiceText;
    }

    // The player's dialogue window. The game drives it with Play (a tree), Advance, Choose and Close; a mod shows its
    // own page with ShowText. The text is revealed a few characters a frame; Escape (through UIManager) closes it.
    public class DialogueUI : UIPanel
    {
        public static DialogueUI _instance;
        public bool _isOpen, _isVisible, _isInCallDialogue;
        public DialogueStepData _currentStepData;
        public IL.List<DialogueChoiceUI> _choiceInstances = new();
        public Person _currentSpeaker;
        public TMP_Text speakerName, contentText;
        public Transform choiceRoot;
        public int charactersPerFrame = 3;
        // Raised whenever the window closes (finished, cancelled or closed by code).
        public event Action Closed;

        IDialogueTree _tree;
        DialogueWithChoices _line;
        StartDialogueInteraction _source;
        Action<int> _modChoice;
        readonly HashSet<string> _visited = new(StringComparer.Ordinal);

        protected override void Awake() { _instance = this; base.Awake(); }

        void Update()
        {
            if (_isOpen && !TextFullyShown)
                contentText.maxVisibleCharacters = Math.Min(contentText.text.Length, contentText.maxVisibleCharacters + charactersPerFrame);
        }

        public bool TextFullyShown => contentText.maxVisibleCharacters >= (contentText.text ?? "").Length;

        // Opens the window on the tree's first line (running the condition/script nodes before it); false when the
        // tree ends before any line. source is the character's interaction, if the dialogue is theirs.
        public bool Play(IDialogueTree tree, StartDialogueInteraction source = null)
        {
            if (_isOpen) Close();
            _tree = tree; _source = source; _visited.Clear();
            Visit(tree.Guid);
            if (source != null)
            {
                source.dialogueInProgress = true;
                if (source.GetComponent<CharacterCommunication>() is { } talk && talk != null) talk.IsPlayerDialogue = true;
            }
            return Go(tree.Root);
        }

        // Goes on to the next line of a line without replies (the end closes the window); false if there is none.
        // On a mod's page without replies it tells the mod (onChoice(-1)).
        public bool Advance()
        {
            if (_isOpen && _modChoice != null && _currentStepData.Choices.Count == 0) { _modChoice(-1); return true; }
            if (!_isOpen || _line == null || _currentStepData.Choices.Count > 0) return false;
            Go(_line.nextDialogue?.Get());
            return true;
        }

        // Takes reply `index` (as the reply button does); false when there is no such enabled reply.
        public bool Choose(int index)
        {
            var step = _currentStepData;
            if (!_isOpen || step == null || index < 0 || index >= step.Choices.Count || !step.Choices[index].Enabled) return false;
            if (_modChoice != null) { _modChoice(index); return true; }
            Go(_line.choices[index].Get()?.nextDialogue?.Get());
            return true;
        }

        public void Close() => End(false);

        // A mod's own page: speaker name, text and one reply button per choice; a click calls onChoice with its index.
        public void ShowText(string speaker, string text, IReadOnlyList<string> choices, Action<int> onChoice, Person speakerPerson = null)
        {
            if (_isOpen && _modChoice == null) Close();
            _tree = null; _line = null; _source = null; _modChoice = onChoice ?? (_ => { });
            var step = new DialogueStepData { Character = speakerPerson };
            foreach (var choice in choices ?? Array.Empty<string>()) step.Choices.Add(new DialogueChoiceData { Text = choice, Enabled = true });
            Present(speakerPerson, speaker, text, step);
        }

        public override void SetVisible(bool visible)
        {
            base.SetVisible(visible);
            if (!visible && _isOpen) Close();
        }

        bool Go(IDialogue node)
        {
            for (var guard = 0; node != null && guard < 1000; guard++)
            {
                Visit(node.articyGuid);
                var next = node.Enter();
                if (node is DialogueWithChoices line) { Show(line); return true; }
                node = next;
            }
            End(true);
            return false;
        }

        void Visit(string guid)
        {
            if (guid == null) return;
            _visited.Add(guid);
            StandIn.Dialogues.Objectives(_visited, false);
        }

        void Show(DialogueWithChoices line)
        {
            _line = line;
            var step = new DialogueStepData { Dialogue = line, DialogueTree = _tree, Character = _source?.Person, IsMessage = _isInCallDialogue };
            foreach (var wrapper in line.choices)
            {
                var choice = wrapper.Get();
                step.Choices.Add(new DialogueChoiceData { articyID = choice?.ArticyGUID, Text = choice?.choiceText?.Resolve(), Enabled = choice != null && choice.Enabled });
            }
            var speaker = line.speaker;
            Present(speaker, StandIn.Dialogues.DisplayName(speaker), line.text?.Resolve() ?? line.dialogueText ?? "", step);
        }

        void Present(Person speaker, string name, string text, DialogueStepData step)
        {
            _currentStepData = step; _currentSpeaker = speaker;
            speakerName.text = name ?? ""; contentText.text = text ?? ""; contentText.maxVisibleCharacters = 0;
            for (var i = 0; i < step.Choices.Count; i++)
            {
                var ui = ChoiceUI(i);
                ui.choiceText.text = step.Choices[i].Text ?? "";
                ui.button.interactable = step.Choices[i].Enabled;
                ui.gameObject.SetActive(true);
            }
            for (var i = step.Choices.Count; i < _choiceInstances.Count; i++) _choiceInstances[i].gameObject.SetActive(false);
            if (!_isOpen) { _isOpen = _isVisible = true; SetVisible(true); }
        }

        // Reply buttons are made on demand and reused; each one takes its own index when clicked.
        DialogueChoiceUI ChoiceUI(int index)
        {
            if (index < _choiceInstances.Count) return _choiceInstances[index];
            var go = StandIn.Dialogues.Ui("Choice " + index, choiceRoot);
            StandIn.Dialogues.Rect(go, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -25 - 56 * index), new Vector2(1100, 50));
            var ui = go.AddComponent<DialogueChoiceUI>();
            ui._choiceIndex = index;
            ui.button = go.AddComponent<Button>();
            var image = go.AddComponent<Image>();
            image.color = new Color(.22f, .2f, .18f, 1);
            ui.button.targetGraphic = image;
            ui.choiceText = StandIn.Dialogues.Label(go.transform, "Text", new Vector2(0, 25), new Vector2(1060, 50), 24, TextAlignmentOptions.Left);
            ui.button.onClick.AddListener((UnityAction)(() => Choose(ui._choiceIndex)));
            _choiceInstances.Add(ui);
            return ui;
        }

        void End(bool finished)
        {
            // A tree may also end before showing any line (a logic-only tree): it still counts as played.
            if (!_isOpen && _tree == null) return;
            var tree = _tree; var source = _source; var wasOpen = _isOpen;
            _isOpen = _isVisible = false;
            _currentStepData = null; _currentSpeaker = null; _line = null; _tree = null; _source = null; _modChoice = null;
            if (wasOpen) SetVisible(false);
            foreach (var choice in _choiceInstances) choice.gameObject.SetActive(false);
            if (finished && tree != null) StandIn.Dialogues.Objectives(_visited, true);
            if (source != null)
            {
                source.dialogueInProgress = false;
                if (source.GetComponent<CharacterCommunication>() is { } talk && talk != null) talk.IsPlayerDialogue = false;
                // The story moves on: the character's next conversation is the one the transitions lead to.
                if (finished && DialogueTreeProgressManager.InstanceExist(out var progress) && progress.Next(tree) is { } next)
                    source.currentDialogueTree.Value = next;
            }
            if (wasOpen) Closed?.Invoke();
        }
    }

    // On a character that has something to say: starts its current dialogue tree in the dialogue window.
    public class StartDialogueInteraction : MonoBehaviour
    {
        public bool dialogueInProgress;
        public ValueRef<IDialogueTree> currentDialogueTree = new();
        public bool CanInteract() => isActiveAndEnabled && !dialogueInProgress && currentDialogueTree.Value != null &&
            DialogueUI._instance != null && !DialogueUI._instance._isOpen;
        public bool StartDialogue() => CanInteract() && DialogueUI._instance.Play(currentDialogueTree.Value, this);
        internal Person Person => GetComponent<Character>() is { } c && c != null && c.NameDisplay is { } d && d != null ? d.person : null;
    }
}
