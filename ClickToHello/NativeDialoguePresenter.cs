/*
 * Lets the conversation runner use the game's DialogueUI singleton. Show puts up a page and
 * catches the chosen reply in a callback, Poll hands that reply out once or reports Closed when
 * the UI has shut, and the shown flag records whether the open menu is ours.
 */
using Nivalis;
using Nivalis.Dialogue;
using UnityEngine;

namespace NivalisModdingToolkit;

/// <summary>Native dialogue menu with mod text: the game's DialogueUI shows the page and its reply buttons.</summary>
public sealed class NativeDialoguePresenter : IDialoguePresenter
{
    private DialogueInput? reply;
    private bool shown;

    public string? Unavailable()
    {
        var ui = DialogueUI._instance;
        if (ui == null) return "no-dialogue-ui";
        // A menu that is open but not shown by us belongs to the game, so the presenter reports it
        // as busy.
        return ui._isOpen && !shown ? "game-dialogue-open" : null;
    }

    public bool Show(object speaker, DialoguePage page)
    {
        var ui = DialogueUI._instance;
        if (ui == null) return false;
        reply = null;
        var character = speaker as Character;
        ui.ShowText(character != null ? character.name : "", page.Text, page.Choices,
            index => reply = new DialogueInput(DialogueSignal.Reply, index), character?.NameDisplay?.person);
        shown = ui._isOpen;
        return shown;
    }

    public DialogueInput Poll()
    {
        if (!shown) return default;
        // The reply is cleared as it is taken, so each choice is delivered exactly once.
        if (reply is { } taken) { reply = null; return taken; }
        // Clearing shown here means Closed is reported once, and later polls return default.
        if (DialogueUI._instance == null || !DialogueUI._instance._isOpen) { shown = false; return new(DialogueSignal.Closed); }
        return default;
    }

    public bool Rendered => shown && DialogueUI._instance != null && DialogueUI._instance.TextFullyShown;

    public void Close()
    {
        if (shown && DialogueUI._instance != null) DialogueUI._instance.Close();
        shown = false;
        reply = null;
    }
}
