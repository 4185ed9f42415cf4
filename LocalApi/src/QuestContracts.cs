namespace NivalisModdingToolkit;

/// <summary>What a dialogue presenter saw since the last poll.</summary>
public enum DialogueSignal { None, Closed, Reply }

/// <summary>Keeps the speaking NPC in place while a quest conversation is open.</summary>
public interface ISpeakerHold : IDisposable
{
    bool Hold(object speaker);
    void Speak(string line);
    void Release();
    void Tick();
    object? Describe();
}

/// <summary>Shows who to talk to next.</summary>
public interface IQuestMarker
{
    void Show(IReadOnlyList<QuestTarget> targets);
    void Clear();
    object? Describe();
}
