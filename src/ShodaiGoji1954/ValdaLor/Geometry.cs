using UnityEngine;

namespace ShodaiGoji1954.ValdaLor;

/// <summary>
/// World-space extent of what an object shows, for heights and footprints.
/// </summary>
public static class Geometry
{
    /// <summary>
    /// Encapsulates the posed vertices of every skinned mesh under the object, inactive ones
    /// included, as the other kaiju measure stock units. Without any skinned vertex it falls back
    /// to the solid colliders, and without those to an empty box at the object's position. For
    /// example, a body whose baked vertices span y 0 to 1.8 measures 1.8 high.
    /// </summary>
    public static Bounds Measure(GameObject target)
    {
        var bounds = new Bounds(target.transform.position, Vector3.zero);
        bool found = false;
        foreach (var renderer in target.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (renderer.sharedMesh == null) continue;
            var baked = new Mesh();
            renderer.BakeMesh(baked);
            // Baked vertices carry the renderer's scale but not its position and rotation.
            var meshToWorld = Matrix4x4.TRS(renderer.transform.position, renderer.transform.rotation, Vector3.one);
            foreach (var vertex in baked.vertices)
            {
                var point = meshToWorld.MultiplyPoint3x4(vertex);
                if (found) bounds.Encapsulate(point);
                else { bounds = new Bounds(point, Vector3.zero); found = true; }
            }
            Object.Destroy(baked);
        }
        if (found) return bounds;
        foreach (var collider in target.GetComponentsInChildren<Collider>(true))
        {
            if (collider.isTrigger) continue;
            if (found) bounds.Encapsulate(collider.bounds);
            else { bounds = collider.bounds; found = true; }
        }
        return bounds;
    }
}
