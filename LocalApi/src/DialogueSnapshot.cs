/*
 * Builds a read-only snapshot of the dialogue now visible in loaded scenes and returns it as an
 * anonymous object. Capture checks the dialogue UI singleton and, when it is open with step data,
 * reads the current line and its choices through ReadCurrent. It then walks the registered
 * characters and collects overhead name labels that are shown and hold text. A failure reading the
 * current dialogue, one choice or one bubble adds to a skipped counter, which is passed by
 * reference into ReadCurrent, and is logged while the rest of the snapshot still builds. IsLoaded
 * and IsShown filter objects by scene state, active hierarchy, CanvasGroup alpha and the enclosing
 * canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nivalis;
using Nivalis.Dialogue;
using UnityEngine;
using UnityEngine.UI;
using Character = Nivalis.Character;

namespace NivalisModdingToolkit;

/// <summary>
/// Reads game-owned state already loaded into the current Unity scene. There
/// are no side effects: no story graph traversal, condition evaluation, or UI methods
/// that can advance the story or record history.
/// </summary>
internal static class DialogueSnapshot
{
    public static object Capture(Action<string> log)
    {
        var skipped = 0;
        var ui = DialogueUI._instance;
        // The three flags chain so that each requires the one before it, so a missing or unloaded
        // UI object makes IsOpen and IsVisible false as well.
        var uiObject = ui != null && IsLoaded(ui.gameObject);
        var dialogueOpen = uiObject && ui._isOpen;
        var displayVisible = dialogueOpen && ui._isVisible && IsShown(ui);
        CurrentDialogue current = null;

        // Without step data Current stays null, even if the dialogue window reports open.
        if (dialogueOpen && ui._currentStepData != null)
        {
            try { current = ReadCurrent(ui, log, ref skipped); }
            catch (Exception error)
            {
                skipped++;
                log("Could not inspect current player dialogue: " + error.Message);
            }
        }

        var bubbles = new List<OverheadBubble>();
        var characters = Character.instances;
        if (characters != null)
            foreach (var character in characters)
            {
                try
                {
                    // Characters that are destroyed, in an unloaded scene or inactive are skipped
                    // silently and are not counted in Skipped.
                    if (character == null || !IsLoaded(character.gameObject) ||
                        !character.gameObject.activeInHierarchy) continue;
                    var nameDisplay = character.NameDisplay;
                    var label = nameDisplay == null ? null : nameDisplay._uiDialogueInstance;
                    // A bubble is recorded only when its label passes IsShown and has non-blank
                    // text, so a label under a CanvasGroup at alpha 0 is left out.
                    if (label == null || !IsShown(label) || label.nameText == null) continue;
                    var text = label.nameText.text;
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    var communication = character.Communication;
                    var position = character.transform.position;
                    bubbles.Add(new OverheadBubble(
                        character.GetInstanceID(), character.name,
                        character.gameObject.scene.name, character.Type.ToString(),
                        nameDisplay.person == null ? null : nameDisplay.person.articyTechnicalName,
                        text,
                        communication != null && communication._IsConversation_k__BackingField,
                        communication != null && communication.IsPlayerDialogue,
                        new Point(position.x, position.y, position.z)));
                }
                catch (Exception error)
                {
                    skipped++;
                    log("Could not inspect an overhead dialogue bubble: " + error.Message);
                }
            }

        // Available is true when either the UI object or the character list exists, even if no
        // dialogue is open and no bubbles were found.
        return new
        {
            CapturedAt = DateTimeOffset.Now,
            Scope = "Current player dialogue display and active overhead dialogue bubbles in loaded scenes; no story graph traversal or condition evaluation",
            Available = uiObject || characters != null,
            Skipped = skipped,
            PlayerDialogue = new
            {
                UiAvailable = uiObject,
                IsOpen = dialogueOpen,
                IsVisible = displayVisible,
                IsPhoneCall = dialogueOpen && ui._isInCallDialogue,
                Current = current
            },
            OverheadCount = bubbles.Count,
            OverheadBubbles = bubbles.OrderBy(bubble => bubble.CharacterInstanceId).ToArray()
        };
    }

    /// <summary>
    /// Failures inside a single choice are counted through the ref counter; any other exception
    /// propagates to the catch in Capture, which counts the whole read as one skip.
    /// </summary>
    private static CurrentDialogue ReadCurrent(DialogueUI ui, Action<string> log, ref int skipped)
    {
        var data = ui._currentStepData;
        // Either id stays null when the step data lacks the object or it is not of the cast type.
        var step = data.Dialogue?.TryCast<DialogueWithChoices>();
        var tree = data.DialogueTree?.TryCast<DialogueTree>();
        var choices = new List<DialogueChoice>();
        if (data.Choices != null)
            for (var index = 0; index < data.Choices.Count; index++)
            {
                try
                {
                    var choice = data.Choices[index];
                    if (choice == null) continue;
                    DialogueChoiceUI display = null;
                    // The on-screen widget is matched by its stored choice index and must pass
                    // IsShown; the first match wins, and with no match Visible is false and
                    // DisplayedText is null.
                    if (ui._choiceInstances != null)
                        foreach (var candidate in ui._choiceInstances)
                            if (candidate != null && candidate._choiceIndex == index &&
                                IsShown(candidate))
                            {
                                display = candidate;
                                break;
                            }

                    var button = display == null ? null : display.button;
                    // ConditionEnabled comes from the step data while Interactable comes from the
                    // live button, so the two can disagree.
                    choices.Add(new DialogueChoice(
                        index, choice.articyID, choice.Text, choice.Enabled, display != null,
                        display == null || display.choiceText == null ? null : display.choiceText.text,
                        button != null && button.isActiveAndEnabled && button.IsInteractable(),
                        button == null ? null : button.GetInstanceID()));
                }
                catch (Exception error)
                {
                    skipped++;
                    log($"Could not inspect dialogue choice {index}: {error.Message}");
                }
            }

        var speaker = ui._currentSpeaker;
        // ChoiceCount counts only choices that were read, so three entries with one null or
        // failing give 2.
        return new CurrentDialogue(
            step?.articyGuid, tree?.articyGuid, ui.speakerName == null ? null : ui.speakerName.text,
            speaker == null ? null : speaker.articyTechnicalName,
            data.Character == null ? null : data.Character.articyTechnicalName,
            ui.contentText == null ? null : ui.contentText.text,
            ui.contentText == null ? null : ui.contentText.maxVisibleCharacters,
            data.IsMessage, choices.Count, choices.ToArray());
    }

    /// <summary>
    /// Requires a valid, loaded scene; objects outside any such scene fail.
    /// </summary>
    private static bool IsLoaded(GameObject obj) => obj.scene.IsValid() && obj.scene.isLoaded;

    /// <summary>
    /// Any enabled CanvasGroup on the component or an ancestor with alpha at or below 0.01 hides
    /// it: alpha 0.005 returns false, 0.02 does not. With no parent Canvas, visibility rests on the
    /// hierarchy and alpha checks alone.
    /// </summary>
    private static bool IsShown(Component component)
    {
        if (!component.gameObject.activeInHierarchy) return false;
        foreach (var group in component.GetComponentsInParent<CanvasGroup>())
            if (group.enabled && group.alpha <= 0.01f) return false;
        var canvas = component.GetComponentInParent<Canvas>();
        return canvas == null || canvas.isActiveAndEnabled;
    }

    /// <summary>
    /// Nullable ids and texts mark values that were absent in the game state rather than empty.
    /// </summary>
    private sealed record CurrentDialogue(
        string ArticyLineId,
        string ArticyTreeId,
        string SpeakerName,
        string SpeakerTechnicalName,
        string CharacterTechnicalName,
        string Text,
        int? MaxVisibleCharacters,
        bool IsMessage,
        int ChoiceCount,
        DialogueChoice[] Choices);

    private sealed record DialogueChoice(
        int Index,
        string ArticyId,
        string Text,
        bool ConditionEnabled,
        bool Visible,
        string DisplayedText,
        bool Interactable,
        int? ButtonInstanceId);

    private sealed record OverheadBubble(
        int CharacterInstanceId,
        string ObjectName,
        string Scene,
        string CharacterType,
        string SpeakerTechnicalName,
        string Text,
        bool IsConversation,
        bool IsPlayerDialogue,
        Point Position);
}
