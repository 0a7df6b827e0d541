// Stands in for the game's code: MovementHandler and MovementInstance, which push a unit's body the way its AI wants
// to go.
using System;
using System.Runtime.CompilerServices;
using Landfall.MonoBatch;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

/// <summary>One way of moving: how strongly it pushes and whether it needs ground under the unit.</summary>
[Serializable]
public class MovementInstance
{
    public float multiplier = 1f;
    public bool needsGround = true;
}

/// <summary>
/// Each physics step turns the AI's wanted direction and throttle into <c>force</c> (an acceleration; with the main
/// rig's drag it settles at the unit's top speed) and applies it to the body through <see cref="Move"/>.
/// </summary>
public class MovementHandler : BatchedMonobehaviour
{
    /// <summary>Top speed in m/s at size 1 and a blueprint multiplier of 1.</summary>
    public float speed = 3.5f;
    public MovementInstance movement = new MovementInstance();

    Vector3 force;
    Unit m_unit;
    RigidbodyHolder m_holder;

    protected override void Awake()
    {
        base.Awake();
        m_unit = GetComponent<Unit>();
        m_holder = GetComponent<RigidbodyHolder>();
    }

    /// <summary>A movement that stops driving the body withdraws its prediction.</summary>
    void OnDisable()
    {
        if (m_unit != null) m_unit.hasPridictedPos = false;
    }

    public override void BatchedFixedUpdate()
    {
        if (m_unit == null || m_unit.data == null || m_unit.dead) return;
        DataHandler data = m_unit.data;
        Rigidbody main = data.mainRig;
        if (main == null) return;

        UnitAPI api = m_unit.api;
        Vector3 wanted = api != null && api.Active ? api.MoveDirection * api.Throttle : Vector3.zero;
        wanted.y = 0f;
        if (data.input != null) data.input.inputDirection = main.transform.InverseTransformDirection(wanted);

        float blueprintSpeed = m_unit.unitBlueprint != null ? m_unit.unitBlueprint.movementSpeedMuiltiplier : 1f;
        float topSpeed = speed * blueprintSpeed * Mathf.Sqrt(Mathf.Max(0.01f, transform.lossyScale.y));
        force = wanted * topSpeed * Mathf.Max(0.5f, main.drag);
        Move(m_holder, movement);

        m_unit.pridictedPos = main.position + main.velocity * 0.5f;
        m_unit.hasPridictedPos = true;
    }

    /// <summary>Pushes every non-kinematic rig of <paramref name="rigs"/> by <c>force</c> times the movement's multiplier.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(RigidbodyHolder rigs, MovementInstance instance)
    {
        if (rigs == null || instance == null) return;
        if (instance.needsGround && rigs.data != null && !rigs.data.isGrounded) return;
        Vector3 push = force * instance.multiplier;
        foreach (Rigidbody rig in rigs.AllRigs)
            if (rig != null && !rig.isKinematic) rig.AddForce(push, ForceMode.Acceleration);
    }
}
