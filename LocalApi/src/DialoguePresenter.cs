/*
 * Declares what a dialogue presenter exchanges with its caller: a text page with choices, a polled
 * input signal with an optional choice index, and the presenter contract. NoSpeakerHold is a
 * shared hold whose Hold returns false and whose other members do nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisModdingToolkit;

public sealed record DialoguePage(string Text, IReadOnlyList<string> Choices);
public readonly record struct DialogueInput(DialogueSignal Signal, int Choice = -1);

public interface IDialoguePresenter
{
    string? Unavailable();
    bool Show(object speaker, DialoguePage page);
    DialogueInput Poll();
    bool Rendered { get; }
    void Close();
    object? Diagnostics => null;
}

public sealed class NoSpeakerHold : ISpeakerHold
{
    public static readonly NoSpeakerHold Instance = new();

    public bool Hold(object speaker) => false;
    public void Speak(string line) { }
    public void Release() { }
    public void Tick() { }
    public object? Describe() => null;
    public void Dispose() { }
}
