using System;

namespace NivalisModdingToolkit;

// The quest runtime's published status and at most one pending command, held in
// AppDomain data.
public static class QuestRuntimeChannel
{
    /// <summary>
    /// AppDomain data is visible to all code in the domain, so the listener and the game side share
    /// these keys without a shared static.
    /// </summary>
    private const string StatusKey = "NivalisModdingToolkit.QuestRuntime.Status";
    private const string CommandKey = "NivalisModdingToolkit.QuestRuntime.Command";

    public static void Publish(string json) => AppDomain.CurrentDomain.SetData(StatusKey, json);

    public static string? ReadStatus() => AppDomain.CurrentDomain.GetData(StatusKey) as string;

    // One pending command at a time: accepted only when the slot is empty, and a
    // full slot keeps the earlier command.
    public static bool TrySend(string command)
    {
        if (AppDomain.CurrentDomain.GetData(CommandKey) is string) return false;
        AppDomain.CurrentDomain.SetData(CommandKey, command);
        return true;
    }

    public static string? Take()
    {
        var command = AppDomain.CurrentDomain.GetData(CommandKey) as string;
        // Clearing the slot lets the next TrySend succeed. An empty slot returns null and stays
        // unchanged.
        if (command is not null) AppDomain.CurrentDomain.SetData(CommandKey, null);
        return command;
    }
}
