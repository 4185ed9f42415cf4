/*
 * Runs one quest conversation at a time through a dialogue presenter, one line per page, and
 * reports outcomes as string codes. Start shows the first page and takes the speaker hold. Update
 * must then be called repeatedly: it polls input, speaks each line once its page has rendered,
 * advances lines, and on the last line calls the finish callback. Stop releases the hold and
 * resets all state, closing the presenter except when the presenter itself reported Closed.
 */
using System;
using System.Collections.Generic;

namespace NivalisModdingToolkit;

public sealed class QuestConversationRunner
{
    private readonly IDialoguePresenter presenter;
    private readonly Func<QuestConversation, string> finish;
    private readonly ISpeakerHold hold;
    private object? speaker;
    /// <summary>
    /// -1 means nothing spoken yet. Comparing it with Line makes each line speak only once.
    /// </summary>
    private int spokenLine = -1;
    public QuestConversation? Active { get; private set; }
    public int Line { get; private set; }
    public bool Open => Active != null;
    public QuestConversationRunner(IDialoguePresenter presenter,
        Func<QuestConversation, string> finish, ISpeakerHold? hold = null)
    {
        this.presenter = presenter;
        this.finish = finish;
        this.hold = hold ?? NoSpeakerHold.Instance;
    }
    public string? Start(QuestConversation conversation, object speaker)
    {
        if (Active != null) return "conversation-open";
        // An empty conversation never opens, and its Kind is returned as the result.
        if (conversation.Lines.Count == 0) return conversation.Kind;
        if (presenter.Unavailable() is { } unavailable) return unavailable;
        // If the first page fails, the presenter is closed but no runner state changes, so Start
        // can be called again.
        if (!presenter.Show(speaker, Page(conversation, 0)))
        {
            presenter.Close();
            return "menu-not-shown";
        }
        Active = conversation;
        this.speaker = speaker;
        Line = 0;
        spokenLine = -1;
        hold.Hold(speaker);
        return null;
    }
    public string? Update()
    {
        // The hold ticks on every call, even when no conversation is active.
        hold.Tick();
        if (Active is not { } conversation) return null;
        DialogueInput input = presenter.Poll();
        if (input.Signal == DialogueSignal.Closed)
        {
            Stop(false);
            return "interrupted";
        }
        // Speaking comes before input is handled, so a page that just rendered is voiced even if
        // this same poll advances past it.
        SpeakOnceRendered(conversation);
        if (input.Signal == DialogueSignal.None) return null;
        // Input that arrives before the page rendered ends the conversation as unrendered instead
        // of advancing.
        if (!presenter.Rendered)
        {
            Stop(true);
            return "unrendered";
        }
        if (Line + 1 < conversation.Lines.Count) return NextLine(conversation);
        Stop(true);
        return finish(conversation);
    }
    private string? NextLine(QuestConversation conversation)
    {
        Line++;
        if (presenter.Show(speaker, Page(conversation, Line))) return "line";
        Stop(true);
        return "interrupted";
    }
    private void SpeakOnceRendered(QuestConversation conversation)
    {
        if (spokenLine == Line || !presenter.Rendered) return;
        spokenLine = Line;
        hold.Speak(conversation.Lines[Line]);
    }
    public void Abort()
    {
        if (Active != null) Stop(true);
    }
    private void Stop(bool close)
    {
        // The finally block closes the presenter and resets state even if releasing the hold
        // throws.
        try { hold.Release(); }
        finally
        {
            if (close) presenter.Close();
            Active = null;
            speaker = null;
            Line = 0;
            spokenLine = -1;
        }
    }
    private static DialoguePage Page(QuestConversation conversation, int line)
    {
        string text = conversation.Lines[line];
        // Only the last page offers Replies as choices. Earlier pages have none.
        IReadOnlyList<string> choices = line + 1 == conversation.Lines.Count
            ? conversation.Replies
            : Array.Empty<string>();
        return new DialoguePage(text, choices);
    }
    public object? Describe()
    {
        if (Active is not { } conversation) return null;
        return new
        {
            MenuOpen = true,
            Quest = conversation.QuestId,
            Step = conversation.StepId,
            conversation.Role,
            conversation.Kind,
            CurrentLine = Line + 1,
            LineCount = conversation.Lines.Count,
            Text = conversation.Lines[Line],
            Choices = Page(conversation, Line).Choices,
            presenter.Rendered,
            Diagnostics = presenter.Diagnostics
        };
    }
    public object? DescribeHold() => hold.Describe();
}
