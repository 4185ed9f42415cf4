/*
 * Builds the read-only quest report and queues quest commands for the Click-to-Hello playback
 * runtime. Capture loads every deployed spec, resolves each role against the loaded NPC candidates
 * and merges in the runtime's published status. Per quest it derives a single playability reason.
 * The resolver cache lives on the instance and is emptied whenever the active scene changes. Send
 * shares the same freshness check on the runtime status before it queues one command line.
 */
using System.Collections.Specialized;
using System.Text.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NivalisModdingToolkit
{
    // /mod-quests: every deployed spec with per-NPC resolution, plus the published session status.
    internal sealed class ModQuestCatalog
    {
        /// <summary>
        /// A status counts as live only this long after it was published: with PublishedAt 100.0, a
        /// read at 104.9 is live and a read at 105.1 is not.
        /// </summary>
        private const float StaleSeconds = 5f;

        private readonly QuestNpcResolver resolver = new();
        /// <summary>
        /// Handle of the scene the resolver cache belongs to; it starts at 0.
        /// </summary>
        private int scene;

        private static string Folder => DeployedQuest.Folder(ToolkitPaths.Data);

        public object Capture(Action<string> log)
        {
            // Resolutions cached under the previous scene's objects are dropped before any new
            // resolution runs.
            var scene = SceneManager.GetActiveScene().handle;
            if (scene != this.scene)
            {
                resolver.Clear();
                this.scene = scene;
            }

            var loaded = QuestCandidates.Read(log, out var skipped);

            // The document is disposed when Capture returns, so every element kept in the result
            // is cloned first.
            using var runtime = Runtime();
            var quests = DeployedQuest.LoadAll(Folder, log)
                .Select(quest => Describe(quest, loaded, runtime?.RootElement))
                .ToArray();
            return new
            {
                CapturedAt = DateTimeOffset.Now,
                ActiveScene = SceneManager.GetActiveScene().name,
                Folder,
                FolderExists = Directory.Exists(Folder),
                Scope = "Spec = authored input. Roles = this endpoint's live resolution. Runtime = Click-to-Hello session playback state.",
                SkippedNpcs = skipped,
                Count = quests.Length,
                Runtime = runtime?.RootElement is not { } root ? null : (object)new
                {
                    // Constant, because this branch runs only when Runtime returned a fresh
                    // status.
                    Running = true,
                    Epoch = Get(root, "Epoch"),
                    InGameplay = Get(root, "InGameplay"),
                    Suppressed = Get(root, "Suppressed"),
                    Persistence = Get(root, "Persistence"),
                    LastEvent = Get(root, "LastEvent"),
                    LastCommand = Get(root, "LastCommand"),
                    Menu = Get(root, "Menu"),
                    Bubble = Get(root, "Bubble"),
                    Marker = Get(root, "Marker"),
                    Hold = Get(root, "Hold"),
                },
                Quests = quests,
            };
        }

        private object Describe(DeployedQuest quest, IReadOnlyList<NpcFacts> loaded, JsonElement? runtime)
        {
            var spec = quest.Spec;
            // Roles exist only for valid specs, each cached under the key "specId/role"; invalid
            // specs report null roles and AllRolesResolved false.
            var roles = quest.Valid
                ? spec!.Npcs.ToDictionary(pair => pair.Key, pair =>
                    resolver.Resolve(spec.Id + "/" + pair.Key, pair.Value.Identity, loaded))
                : null;

            // Ownership: the runtime reports exactly what it loaded, so this endpoint never
            // pretends a quest is playable when the live copy failed its own validation.
            JsonElement? runtimeQuest = null;
            if (runtime is { } root && root.TryGetProperty("Quests", out var quests))
            {
                // No break, so if the runtime lists the same Id twice the last entry is the one
                // reported.
                foreach (var element in quests.EnumerateArray())
                {
                    if (element.TryGetProperty("Id", out var id) &&
                        id.ValueKind == JsonValueKind.String && id.GetString() == spec?.Id)
                        runtimeQuest = element.Clone();
                }
            }

            // Distinct keeps ToDictionary from throwing when a spec repeats a capability name; a null
            // name is listed as empty.
            var capabilities = (spec?.Capabilities ?? Array.Empty<string>()).Select(c => c ?? "").Distinct()
                .ToDictionary(c => c, c => Capability(c, running: runtime is not null));

            // The checks run in order and the first failure wins: invalid spec, runtime not live,
            // quest not yet loaded by the runtime, then the runtime's own Playable flag and
            // Reason. A null reason is what makes Playable true.
            string? reason = quest.Valid
                ? runtime is null
                    ? "Playback runtime is not running: enable Click-to-Hello in Settings → Modules (or it is loading/suspended)."
                    : runtimeQuest is not { } r
                        ? "Playback runtime has not loaded this spec yet; retry in a few seconds."
                        : r.GetProperty("Playable").GetBoolean()
                            ? null
                            : Get(r, "Reason")?.ToString()
                : "Spec is invalid; see Errors.";

            return new
            {
                File = quest.File,
                Id = spec?.Id,
                Title = spec?.Title,
                Valid = quest.Valid,
                Errors = quest.Errors,
                Roles = roles,
                AllRolesResolved = roles is not null && roles.Values.All(r => r.Status == "resolved"),
                Capabilities = capabilities,
                Playable = quest.Valid && reason is null,
                PlayabilityReason = reason,
                Runtime = runtimeQuest,
            };
        }

        /// <summary>
        /// Only the two session capabilities depend on whether the runtime is live; mod-progress is
        /// always gated, and any other name, including the empty one, is rejected.
        /// </summary>
        private static string Capability(string capability, bool running) => capability switch
        {
            "dialogue-menu" when running => "implemented: native dialogue menu with mod text (Click-to-Hello)",
            "dialogue-menu" => "unavailable: Click-to-Hello is not running",
            "session-progress" when running => "implemented: session-only playback (Click-to-Hello)",
            "session-progress" => "unavailable: Click-to-Hello is not running",
            "mod-progress" => "gated: no verified loaded-save identity (Quests/PHASE0.md G2)",
            _ => "rejected",
        };

        // POST /quest-command: validate at the public boundary, then queue one action.
        public static object Send(NameValueCollection query)
        {
            // A malformed query is refused with 400 before the runtime is consulted.
            var command = QuestCommand.Parse(query, out var refusal)
                ?? throw new ApiFailure(400, refusal);
            // Only the presence of a fresh status matters here, so the document is disposed at
            // once.
            using (var runtime = Runtime())
            {
                if (runtime is null)
                    throw new ApiFailure(409, "Playback runtime is not running: enable Click-to-Hello.");
            }
            // A false return means an earlier command is still queued; the caller gets 409 and
            // nothing new is queued.
            if (!QuestRuntimeChannel.TrySend(command.ToLine()))
                throw new ApiFailure(409, "Another quest action is still pending; retry.");
            // The Nonce is returned so the caller can match it against Runtime.LastCommand in the
            // report.
            return new { Queued = true, command.Nonce, command.Action, command.Quest, command.Role,
                Check = "GET /mod-quests: Runtime.LastCommand with this Nonce, then the quest's Runtime." };
        }

        private static JsonDocument? Runtime()
        {
            var text = QuestRuntimeChannel.ReadStatus();
            if (text is null)
                return null;
            var document = JsonDocument.Parse(text);
            // A status without PublishedAt is treated like a stale one.
            if (document.RootElement.TryGetProperty("PublishedAt", out var publishedAt) &&
                Time.realtimeSinceStartup - publishedAt.GetSingle() <= StaleSeconds)
                return document;
            document.Dispose();
            return null;
        }

        private static object? Get(JsonElement element, string name)
        {
            // An absent property and a JSON null both give null. Any other value is cloned so it
            // remains valid after its document is disposed.
            return element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
                ? value.Clone()
                : null;
        }
    }
}
