namespace NivalisModdingToolkit
{
    // A plain record of what a Nivalis character is, captured once for the crowd planner.
    public sealed record NpcFacts(
        int InstanceId, string ObjectName, string Scene,
        float X, float Y, float Z,
        string PersonGuid, string PersonAsset, string TechnicalName,
        bool HasNameDisplay, bool HasHead, bool HasStory, bool Vendor, bool InConversation,
        // Whether the character has a DialogueInteraction component.
        bool HasDialogueInteraction,
        // Whether the NPC is doing a work task. It comes last and has a default, so existing positional
        // arguments keep working.
        bool Working = false)
    {
        /// <summary>
        /// Recomputed from ObjectName on every read, so clones of one prefab share a key.
        /// </summary>
        public string PrefabKey => CrowdEligibility.PrefabKey(ObjectName);
    }

    // Why an NPC is, or is not, eligible for the conversation pool. Plain decisions, kept free of the
    // game's own types.
    //
    // Vendor comes before working: a shop keeper who is also working is rejected as "vendor".
    public static class CrowdEligibility
    {
        /// <summary>
        /// Checks run in this order and the first hit is the reason returned; null means eligible.
        /// </summary>
        public static string? Rejection(bool hasNameDisplay, bool hasStory, bool vendor, bool inConversation, bool hasHead, bool working = false)
        {
            if (vendor) return "vendor";
            if (working) return "working";
            if (!hasNameDisplay) return "no-name-display";
            if (hasStory) return "has-story";
            if (inConversation) return "in-conversation";
            if (!hasHead) return "no-head";
            return null;
        }

        public static string? Rejection(NpcFacts npc) =>
            Rejection(npc.HasNameDisplay, npc.HasStory, npc.Vendor, npc.InConversation, npc.HasHead, npc.Working);

        // The same checks as Rejection, except that work never disqualifies a quest role.
        public static string? QuestRoleRejection(NpcFacts npc) =>
            Rejection(npc.HasNameDisplay, npc.HasStory, npc.Vendor, npc.InConversation, npc.HasHead,
                working: false);

        // Trim(), then strip trailing "(Clone)" runs.
        public static string PrefabKey(string objectName)
        {
            // Trimming first stops trailing spaces from hiding a final "(Clone)".
            var key = objectName.Trim();
            // Ordinal, so "(clone)" in another case stays. TrimEnd after each strip lets stacked
            // suffixes go: " Guard (Clone)(Clone) " becomes "Guard".
            while (key.EndsWith("(Clone)", System.StringComparison.Ordinal))
                key = key[..^"(Clone)".Length].TrimEnd();
            return key;
        }
    }
}
