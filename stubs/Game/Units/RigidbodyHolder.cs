// Stands in for the game's code: RigidbodyHolder, the list of a unit's rigidbodies, colliders and their drags.
using Landfall.TABS;
using UnityEngine;

/// <summary>
/// The rigidbodies that make up a unit's body, with their colliders, physic materials and drags. Filled from the
/// unit's children when first needed; <see cref="massMultiplier"/> scales the body's mass when the unit is spawned.
/// </summary>
public class RigidbodyHolder : MonoBehaviour
{
    public DataHandler data;
    public float massMultiplier = 1f;
    /// <summary>(drag, angular drag) of each rig as built; <see cref="ResetDrag"/> returns to them.</summary>
    public Vector2[] defaultDrags;

    [SerializeField] Rigidbody[] allRigs;
    [SerializeField] Collider[] allColliders;
    [SerializeField] PhysicMaterial[] allPhysicMats;
    /// <summary>(drag, angular drag) of each rig now.</summary>
    [SerializeField] Vector2[] allDrags;

    public Rigidbody[] AllRigs
    {
        get
        {
            if (allRigs == null) Initialize();
            return allRigs;
        }
    }

    public Collider[] AllColliders
    {
        get
        {
            if (allColliders == null) Initialize();
            return allColliders;
        }
    }

    /// <summary>Collects the rigs and colliders under this object (inactive ones included).</summary>
    public void Initialize()
    {
        allRigs = GetComponentsInChildren<Rigidbody>(true);
        allColliders = GetComponentsInChildren<Collider>(true);
        allPhysicMats = new PhysicMaterial[allColliders.Length];
        for (int i = 0; i < allColliders.Length; i++) allPhysicMats[i] = allColliders[i].sharedMaterial;
        allDrags = new Vector2[allRigs.Length];
        for (int i = 0; i < allRigs.Length; i++) allDrags[i] = new Vector2(allRigs[i].drag, allRigs[i].angularDrag);
        defaultDrags = (Vector2[])allDrags.Clone();
    }

    /// <summary>Sets every rig's drags to its default times <paramref name="multiplier"/>.</summary>
    public void SetDragMultiplier(float multiplier)
    {
        Rigidbody[] rigs = AllRigs;
        for (int i = 0; i < rigs.Length; i++)
        {
            if (rigs[i] == null) continue;
            Vector2 drag = defaultDrags != null && i < defaultDrags.Length ? defaultDrags[i] : new Vector2(rigs[i].drag, rigs[i].angularDrag);
            rigs[i].drag = drag.x * multiplier;
            rigs[i].angularDrag = drag.y * multiplier;
            if (allDrags != null && i < allDrags.Length) allDrags[i] = new Vector2(rigs[i].drag, rigs[i].angularDrag);
        }
    }

    public void ResetDrag() { SetDragMultiplier(1f); }
}
