// Stand-in for the game's characters, player and singletons: plain .NET code that lets the toolkit run without the game.
using TMPro;
using UnityEngine;

namespace Nivalis
{
    // A scene-wide manager: the instance registers itself when it wakes and leaves when destroyed.
    // Derived classes that need Awake/OnDestroy override these and call the base.
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T _instance;
        public static T Instance => _instance != null ? _instance : null;
        public static bool InstanceExist(out T instance) { instance = Instance; return instance != null; }
        protected virtual void Awake() { if (_instance == null) _instance = (T)this; }
        protected virtual void OnDestroy() { if (ReferenceEquals(_instance, this)) _instance = null; }
    }

    public enum CharacterType { Adult, Child, Elder, Animal, Robot }

    public class Character : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Character> instances = new();
        public CharacterType Type;
        public CharacterCommunication Communication => GetComponent<CharacterCommunication>();
        public Nivalis.Dialogue.StartDialogueInteraction DialogueInteraction =>
            GetComponentInChildren<Nivalis.Dialogue.StartDialogueInteraction>(true);
        public CharacterNameDisplay NameDisplay => GetComponentInChildren<CharacterNameDisplay>(true);
        public Vendor Vendor => GetComponent<Vendor>();
        public PooledVendor PooledVendor => GetComponent<PooledVendor>();
        void Awake() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDestroy() => instances.Remove(this);
    }

    // Talk state of a character: Head is where speech bubbles and look-at aim.
    public class CharacterCommunication : MonoBehaviour
    {
        public Transform Head;
        public bool _IsConversation_k__BackingField;
        public bool IsConversation { get => _IsConversation_k__BackingField; set => _IsConversation_k__BackingField = value; }
        public bool IsPlayerDialogue { get; set; }
    }

    // Who a character is: asset name (`name`), a 32-hex-digit Guid and the story tool's technical name.
    public class Person : ScriptableObject
    {
        public string Guid;
        public string articyTechnicalName;
    }

    public class CharacterNameDisplay : MonoBehaviour
    {
        public Person person;
        public bool hasStory;
        public CharacterNameLabel _uiDialogueInstance;
    }

    // The overhead name label (lives under a world-space Canvas).
    public class CharacterNameLabel : MonoBehaviour { public TMP_Text nameText; }

    public class Vendor : MonoBehaviour { }
    public class PooledVendor : MonoBehaviour { }

    public class PlayerCharacter : MonoBehaviour
    {
        public void Teleport(Vector3 position) { transform.position = position; Physics.SyncTransforms(); }
    }

    public class PlayerManager : Singleton<PlayerManager>
    {
        public class Player : Il2CppSystem.Object { public PlayerCharacter Character; }
        public Player LocalPlayer;
    }
}

namespace Nivalis.GhostSystem.Ai
{
    // The AI's work task; a character busy at a job is "working".
    public class WorkTask : MonoBehaviour { public bool working = true; }

    public static class CharacterNameDisplayExtensions
    {
        public static bool IsWorking(this Nivalis.CharacterNameDisplay display)
        {
            var task = display.GetComponentInParent<WorkTask>();
            return task != null && task.isActiveAndEnabled && task.working;
        }
    }
}
