// Stand-in driver for the engine: runs frames and feeds input, screen size and scenes, as plain .NET code.
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UObject = UnityEngine.Object;

namespace StandIn
{
    public sealed record GuiRecord(string Kind, Rect Rect, string Text);
    public sealed record DrawRecord(Mesh Mesh, Matrix4x4 Matrix, Material Material, int Submesh, int Layer);

    public static class Game
    {
        static readonly List<Action> endOfFrame = new();
        static readonly List<UObject> pendingDestroy = new();
        static List<GuiRecord> painting = new();
        static List<DrawRecord> drawing = new();

        // What OnGUI drew in the last frame, and the Graphics.DrawMesh calls of the last frame.
        public static IReadOnlyList<GuiRecord> Gui { get; private set; } = Array.Empty<GuiRecord>();
        public static IReadOnlyList<DrawRecord> Draws { get; private set; } = Array.Empty<DrawRecord>();
        public static int DrawMeshCount => Draws.Count;

        // One frame: input edges, Start/Update/LateUpdate, OnGUI, end-of-frame work, pending destroys, time advance.
        public static void Frame()
        {
            InputState.BeginFrame();
            try
            {
                var behaviours = Live();
                foreach (var b in behaviours)
                    if (!b.started && Runs(b)) { b.started = true; Lifecycle.Call(b, "Start"); }
                foreach (var message in new[] { "Update", "LateUpdate" })
                    foreach (var b in behaviours) if (b.started && Runs(b)) Lifecycle.Call(b, message);
                UnityEngine.UI.LayoutRebuilder.RebuildAll();
                painting = new();
                foreach (var b in Live()) if (b.started && Runs(b)) Lifecycle.Call(b, "OnGUI");
                Gui = painting;
                Draws = drawing;
                drawing = new();
                while (true)
                {
                    Action[] work;
                    lock (endOfFrame) { work = endOfFrame.ToArray(); endOfFrame.Clear(); }
                    if (work.Length == 0) break;
                    foreach (var action in work)
                        try { action(); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
                }
                while (true)
                {
                    UObject[] doomed;
                    lock (pendingDestroy) { doomed = pendingDestroy.ToArray(); pendingDestroy.Clear(); }
                    if (doomed.Length == 0) break;
                    foreach (var o in doomed) Lifecycle.DestroyNow(o);
                }
            }
            finally
            {
                InputState.EndFrame();
                Time.Advance();
            }
        }

        // For tests: every object destroyed, no scenes, no queued work; a new world can then be loaded.
        public static void Reset()
        {
            lock (endOfFrame) endOfFrame.Clear();
            lock (pendingDestroy) pendingDestroy.Clear();
            foreach (var o in UObject.All()) Lifecycle.DestroyNow(o);
            SceneData.Reset();
            Time.timeScale = 1;
        }

        public static void Frames(int count) { for (var i = 0; i < count; i++) Frame(); }

        static MonoBehaviour[] Live() => UObject.All().OfType<MonoBehaviour>().Where(Runs).ToArray();
        static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.Live;

        // Keys pressed together for the next frame (down and wasPressedThisFrame then, released after it).
        public static void Press(params Key[] keys) { foreach (var k in keys) InputState.Queue(Keyboard.current[k]); }
        // Screen pixels, origin bottom-left.
        public static void MouseMove(float x, float y) => Mouse.current.position.value = new(x, y);
        public static void Click(float x, float y) { MouseMove(x, y); InputState.Queue(Mouse.current.leftButton); }
        public static void EndOfFrame(Action action) { lock (endOfFrame) endOfFrame.Add(action); }
        public static void SetScreen(int width, int height) => Screen.Set(width, height);

        internal static void QueueDestroy(UObject obj) { lock (pendingDestroy) if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj); }
        internal static void RecordGui(string kind, Rect rect, string text) => painting.Add(new(kind, rect, text ?? ""));
        internal static void RecordDraw(DrawRecord draw) => drawing.Add(draw);
    }

    public static class Scenes
    {
        // A loaded scene; the first one made becomes the active scene.
        public static Scene Create(string name)
        {
            var data = new SceneData(name);
            SceneData.scenes.Add(data);
            SceneData.active ??= data;
            return new(data);
        }

        // A new GameObject that is in no scene from the start, so its components never Awake.
        public static GameObject NewAsset(string name, bool rectTransform = false) => new(name, rectTransform, null, true);
    }
}
