/*
 * Captures a source object's visible geometry once as mesh, material and submesh entries placed
 * relative to a root. Draw then renders those entries each time it is called, so the copy follows
 * the root's transform. Renderers with rendering forced off and those found only in later LOD
 * levels are skipped. TransformBounds supplies both the stored local box and the world box.
 */
using Nivalis;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace NivalisModdingToolkit;

/// <summary>Draws the visible mesh geometry of a source object at the root's transform. The copy carries no behavior.</summary>
internal sealed class PropVisual{
    internal sealed record Part(
        Mesh Mesh,
        Material Material,
        int Submesh,
        Matrix4x4 LocalMatrix,
        MaterialPropertyBlock Properties,
        ShadowCastingMode Shadows,
        bool ReceiveShadows,
        int Layer);
    public PropVisual(GameObject root,GameObject source){
        Root=root;LocalBounds=TransformBounds(root.transform.worldToLocalMatrix,SceneEdits.BoundsOf(source));
        var hiddenLods=new HashSet<int>();
        foreach(var group in source.GetComponentsInChildren<LODGroup>(true)){
            var lods=group.GetLODs();
            if(lods.Length==0)continue;
            var lod0=lods[0].renderers.Where(r=>r!=null).Select(r=>r.GetInstanceID()).ToHashSet();
            // Only renderers that appear in LOD1 or later but not in LOD0 are hidden, so the
            // levels are not all drawn on top of each other.
            foreach(var lod in lods.Skip(1))foreach(var renderer in lod.renderers)if(renderer!=null&&!lod0.Contains(renderer.GetInstanceID()))hiddenLods.Add(renderer.GetInstanceID());
        }
        foreach(var r in source.GetComponentsInChildren<MeshRenderer>()){
            if(r.forceRenderingOff||hiddenLods.Contains(r.GetInstanceID()))continue;
            var mesh=r.GetComponent<MeshFilter>()?.sharedMesh;if(mesh==null)continue;
            var mats=r.sharedMaterials;
            // A statically batched renderer's materials map to submeshes starting at
            // subMeshStartIndex; e.g. start 4 with two materials and subMeshCount 6 gives
            // submeshes 4 and 5.
            var firstMeshIndex=r.isPartOfStaticBatch?r.subMeshStartIndex:0;
            // Stored relative to the root, so in Draw the root's localToWorld times this matrix
            // gives the renderer's original world placement and then follows the root as it moves.
            var visualMatrix=root.transform.worldToLocalMatrix*r.localToWorldMatrix;
            for(int i=0;i<mats.Length&&firstMeshIndex+i<mesh.subMeshCount;i++){
                var material=mats[i];if(material==null)continue;
                var properties=new MaterialPropertyBlock();r.GetPropertyBlock(properties,i);
                Parts.Add(new Part(mesh,material,firstMeshIndex+i,visualMatrix,properties,r.shadowCastingMode,r.receiveShadows,r.gameObject.layer));
            }
        }
        if(Parts.Count==0)throw new InvalidOperationException("This group has no available mesh/material geometry.");
    }
    /// <summary>
    /// The Part records and their property blocks are shared with the source, not rebuilt.
    /// </summary>
    public PropVisual(GameObject root,PropVisual source){Root=root;LocalBounds=source.LocalBounds;Parts.AddRange(source.Parts);}
    public GameObject Root{get;}
    public Bounds LocalBounds{get;}
    public readonly List<Part>Parts=[];
    public Bounds Bounds=>TransformBounds(Root.transform.localToWorldMatrix,LocalBounds);
    /// <summary>
    /// Graphics.DrawMesh renders for a single frame, so this must run every frame; passing a null
    /// camera draws in all cameras.
    /// </summary>
    public void Draw(){
        if(Root==null||!Root.activeInHierarchy)return;
        foreach(var (mesh,material,submesh,matrix,properties,shadows,receiveShadows,layer) in Parts)
            if(mesh!=null&&material!=null)Graphics.DrawMesh(mesh,Root.transform.localToWorldMatrix*matrix,material,layer,null,submesh,properties,shadows,receiveShadows);
    }
    public static Bounds TransformBounds(Matrix4x4 matrix,Bounds bounds){
        var result=new Bounds(matrix.MultiplyPoint3x4(bounds.center),Vector3.zero);
        // All eight corners are transformed and enclosed, so rotation widens the box: a cube with
        // extents 1 turned 45 degrees about Y gets x and z extents of about 1.41.
        for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2)
            result.Encapsulate(matrix.MultiplyPoint3x4(bounds.center+Vector3.Scale(bounds.extents,new Vector3(x,y,z))));
        return result;
    }
}
