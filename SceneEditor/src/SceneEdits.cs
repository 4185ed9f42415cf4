using Nivalis;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityRigidbody = UnityEngine.Rigidbody;

namespace NivalisModdingToolkit;

/// <summary>Visible placement of scene props. Characters and gameplay logic are rejected.</summary>
internal sealed class SceneEdits
{
    public readonly EditHistory History = new();
    private readonly HashSet<int> owned = [];
    private readonly Dictionary<int, PropVisual> visuals = new();
    private readonly List<GameObject> hiddenRoots = [];
    public GameObject? Selected { get; set; }

    internal PropVisual? VisualFor(GameObject obj) => visuals.GetValueOrDefault(obj.GetInstanceID());

    public static bool Loaded(GameObject? obj) => obj != null && obj.scene.IsValid() && obj.scene.isLoaded;

    public GameObject? OwnedRoot(GameObject obj)
    {
        for (var t = obj.transform; t != null; t = t.parent)
            if (owned.Contains(t.gameObject.GetInstanceID())) return t.gameObject;
        return null;
    }

    public string? Rejection(GameObject? obj)
    {
        if (!Loaded(obj) || !obj!.activeInHierarchy) return "Object is no longer active in a loaded scene.";
        // Copies and primitives made here pass without further checks, so they can be edited again
        // even though they carry colliders or PropVisuals.
        if (owned.Contains(obj.GetInstanceID())) return null;
        // Hidden originals stay in the scene. Selecting an ancestor or descendant of one would
        // copy or hide it a second time, so the overlap is tested in both directions.
        foreach (var root in hiddenRoots)
            if (root != null && (root.transform.IsChildOf(obj.transform) || obj.transform.IsChildOf(root.transform)))
                return "This group overlaps an earlier edit. Undo it before selecting its parent.";
        // GetComponentInParent also searches ancestors, so any prop nested under a character,
        // rigidbody or animator is refused.
        if (obj.GetComponentInParent<Character>() != null || obj.GetComponentInParent<PlayerCharacter>() != null ||
            obj.GetComponentInParent<UnityRigidbody>() != null || obj.GetComponentInParent<Animator>() != null)
            return "Characters and player hierarchies are protected.";
        // This count includes inactive children, but the renderer count below uses only active
        // ones.
        var transforms = obj.GetComponentsInChildren<Transform>(true);
        if (transforms.Length > 256) return "Select a smaller prop group (256 transforms maximum).";
        var renderers = obj.GetComponentsInChildren<MeshRenderer>();
        if (renderers.Length == 0 || renderers.Length > 128) return "Select a prop containing 1–128 mesh renderers.";
        if (BoundsOf(obj).size.magnitude > 30f) return "Select a smaller prop group (30 m bounds maximum).";
        // Any MonoBehaviour anywhere in the group rejects it, including scripts on static props.
        foreach (var transform in transforms)
            foreach (var component in transform.GetComponents<Component>())
                if (component.TryCast<MonoBehaviour>() != null || component.TryCast<UnityRigidbody>() != null ||
                    component.TryCast<Animator>() != null || component.TryCast<SkinnedMeshRenderer>() != null ||
                    component.TryCast<Camera>() != null)
                    return $"Gameplay/dynamic component: {component.GetIl2CppType().Name}. Select a mesh child instead.";
        return null;
    }

    public static Bounds BoundsOf(GameObject obj)
    {
        var r = obj.GetComponentsInChildren<MeshRenderer>();
        // With no active renderers, this gives a zero-size box at the object's position.
        if (r.Length == 0) return new Bounds(obj.transform.position, Vector3.zero);
        // Starting from the first renderer keeps the origin out of the encapsulated bounds.
        var b = r[0].bounds;
        foreach (var x in r.Skip(1)) b.Encapsulate(x.bounds);
        return b;
    }

    /// <summary>
    /// Copies report their PropVisual bounds, while other objects use their renderer bounds.
    /// </summary>
    public Bounds SelectionBounds => Selected != null && visuals.TryGetValue(Selected.GetInstanceID(), out var v)
        ? v.Bounds : Selected != null ? BoundsOf(Selected) : default;

    public void Draw()
    {
        foreach (var visual in visuals.Values) visual.Draw();
    }

    public GameObject Create(PrimitiveType type, Vector3 position)
    {
        GameObject? created = null;
        History.Apply(() =>
        {
            created = GameObject.CreatePrimitive(type);
            created.name = "Editor " + type;
            created.transform.position = position;
            owned.Add(created.GetInstanceID());
            Selected = created;
            Physics.SyncTransforms();
        }, () => Remove(created));
        return created!;
    }

    private GameObject MakeCopy(GameObject source)
    {
        var copy = new GameObject(source.name + " (editor copy)");
        // The copy stays inactive while colliders and components are added. If a step throws, the
        // catch destroys it before it ever becomes active.
        copy.SetActive(false);
        try
        {
            SceneManager.MoveGameObjectToScene(copy, source.scene);
            copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            // The copy has no parent, so world scale is used. With nested scales such as 2 and
            // 0.5, lossyScale gives 1.
            copy.transform.localScale = source.transform.lossyScale;
            // When copying a copy, its PropVisual is reused instead of the copy's own PropVisual.
            var prototype = visuals.TryGetValue(source.GetInstanceID(), out var inherited)
                ? new PropVisual(copy, inherited) : new PropVisual(copy, source);
            CopyColliders(source.transform, copy.transform);
            // A box matching the visual's local bounds is added only when no collider was copied,
            // so every copy can still be hit.
            if (copy.GetComponentsInChildren<Collider>(true).Length == 0)
            {
                var box = copy.AddComponent<BoxCollider>();
                box.center = prototype.LocalBounds.center;
                box.size = prototype.LocalBounds.size;
            }
            visuals.Add(copy.GetInstanceID(), prototype);
            owned.Add(copy.GetInstanceID());
            copy.SetActive(true);
            Physics.SyncTransforms();
            return copy;
        }
        catch
        {
            UnityEngine.Object.DestroyImmediate(copy);
            throw;
        }
    }

    private static void CopyColliders(Transform source, Transform target)
    {
        target.gameObject.layer = source.gameObject.layer;
        foreach (var collider in source.GetComponents<Collider>())
        {
            // Disabled and trigger colliders are skipped, as are types other than box, sphere,
            // capsule and mesh.
            if (!collider.enabled || collider.isTrigger) continue;
            Collider? copied = null;
            if (collider.TryCast<BoxCollider>() is { } box)
            {
                var c = target.gameObject.AddComponent<BoxCollider>();
                c.center = box.center;
                c.size = box.size;
                copied = c;
            }
            else if (collider.TryCast<SphereCollider>() is { } sphere)
            {
                var c = target.gameObject.AddComponent<SphereCollider>();
                c.center = sphere.center;
                c.radius = sphere.radius;
                copied = c;
            }
            else if (collider.TryCast<CapsuleCollider>() is { } capsule)
            {
                var c = target.gameObject.AddComponent<CapsuleCollider>();
                c.center = capsule.center;
                c.radius = capsule.radius;
                c.height = capsule.height;
                c.direction = capsule.direction;
                copied = c;
            }
            else if (collider.TryCast<MeshCollider>() is { } mesh)
            {
                var c = target.gameObject.AddComponent<MeshCollider>();
                c.sharedMesh = mesh.sharedMesh;
                c.convex = mesh.convex;
                copied = c;
            }
            if (copied != null) copied.sharedMaterial = collider.sharedMaterial;
        }
        for (var i = 0; i < source.childCount; i++)
        {
            var child = source.GetChild(i);
            // Inactive children get no clone, so their colliders are never copied.
            if (!child.gameObject.activeSelf) continue;
            var clone = new GameObject(child.name);
            clone.transform.SetParent(target, false);
            clone.transform.localPosition = child.localPosition;
            clone.transform.localRotation = child.localRotation;
            clone.transform.localScale = child.localScale;
            CopyColliders(child, clone.transform);
        }
    }

    public GameObject Copy()
    {
        var source = RequireSelection();
        GameObject? copy = null;
        History.Apply(() =>
        {
            copy = MakeCopy(source);
            // The copy is shifted 0.5 m along world X so it does not sit exactly on its source.
            copy.transform.position += Vector3.right * 0.5f;
            Selected = copy;
            Physics.SyncTransforms();
        }, () => Remove(copy));
        return copy!;
    }

    private (Action Hide, Action Show) Visibility(GameObject source)
    {
        // States are captured when the edit is created, so undo restores each renderer and
        // collider to how it was, not simply back to on.
        var renderers = source.GetComponentsInChildren<Renderer>(true).Select(r => (r, r.forceRenderingOff)).ToArray();
        var colliders = source.GetComponentsInChildren<Collider>(true).Select(c => (c, c.enabled)).ToArray();
        return (() =>
        {
            hiddenRoots.Add(source);
            foreach (var (r, _) in renderers) if (r != null) r.forceRenderingOff = true;
            foreach (var (c, _) in colliders) if (c != null) c.enabled = false;
            Physics.SyncTransforms();
        }, () =>
        {
            hiddenRoots.Remove(source);
            foreach (var (r, v) in renderers) if (r != null) r.forceRenderingOff = v;
            foreach (var (c, v) in colliders) if (c != null) c.enabled = v;
            Physics.SyncTransforms();
        });
    }

    private void TransformSelection(Action<GameObject> change)
    {
        var target = RequireSelection();
        // Owned objects are moved in place. Anything else is replaced by a copy and the original
        // is hidden.
        if (owned.Contains(target.GetInstanceID()))
        {
            var oldP = target.transform.localPosition;
            var oldR = target.transform.localRotation;
            History.Apply(() => { change(target); Physics.SyncTransforms(); }, () =>
            {
                if (Loaded(target)) { target.transform.localPosition = oldP; target.transform.localRotation = oldR; Physics.SyncTransforms(); }
            });
            return;
        }
        GameObject? replacement = null;
        var (hide, show) = Visibility(target);
        History.Apply(() =>
        {
            replacement = MakeCopy(target);
            hide();
            change(replacement);
            Selected = replacement;
            Physics.SyncTransforms();
        }, () =>
        {
            // The original is shown again before the copy is destroyed, and selection falls back
            // to the original only if it still exists.
            show();
            Remove(replacement);
            Selected = Loaded(target) ? target : null;
        });
    }

    public void Move(Vector3 position) => TransformSelection(target => target.transform.position = position);
    public void Rotate(float degrees) => TransformSelection(target => target.transform.Rotate(Vector3.up, degrees, Space.World));
    public void Delete()
    {
        var target = RequireSelection();
        if (owned.Contains(target.GetInstanceID()))
            History.Apply(() => target.SetActive(false), () => { if (Loaded(target)) target.SetActive(true); });
        else { var (hide, show) = Visibility(target); History.Apply(hide, show); }
        // Clearing the selection is not recorded in history, so undo does not reselect.
        Selected = null;
    }

    public void Reset()
    {
        // Tracking state is cleared even if History.Reset throws.
        try { History.Reset(); }
        finally { Selected = null; owned.Clear(); visuals.Clear(); hiddenRoots.Clear(); }
    }

    private GameObject RequireSelection()
    {
        var reason = Rejection(Selected);
        if (reason != null) throw new InvalidOperationException(reason);
        return Selected!;
    }

    private void Remove(GameObject? obj)
    {
        // The value is null when undo runs after the apply step failed before assigning the
        // object.
        if (obj == null) return;
        owned.Remove(obj.GetInstanceID());
        visuals.Remove(obj.GetInstanceID());
        if (Selected == obj) Selected = null;
        UnityEngine.Object.DestroyImmediate(obj);
    }
}
