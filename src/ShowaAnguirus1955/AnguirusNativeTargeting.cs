/*
 * Lets native TABS units aim at and approach the Anguirus boss by measuring to its colliders
 * instead of its torso. Bosses are registered by DataHandler in a shared dictionary that two
 * Harmony transpilers from Install read. In the ECS-to-Mono sync, a call to ApplySurface is
 * spliced in right after CanSee is read, rewriting distance, range flags, direction, speed and
 * sight for a boss target; a local flag then lets facing units bypass the preferred-range branch.
 * In SetAttackTarget the torso position is swapped for AttackPoint, and both paths share
 * FindTarget and TryFindSurface.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using UnityEngine;

namespace ShowaAnguirus1955 {
// Native TABS boss targets are data handlers, while Kaiju hit tests are Unity
// colliders. Bridge the exact collection and dispatch points; no target stores
// or UnitAPI wrappers are constructed every frame.
static class AnguirusNativeTargeting {
  /// <summary>
  /// Keyed by the boss's DataHandler, which is what TeamSystem.GetDataHandler and SetAttackTarget
  /// hand over; registering the same handler again overwrites the earlier actor.
  /// </summary>
  static readonly Dictionary<DataHandler, AnguirusActor> targets = new Dictionary<DataHandler, AnguirusActor>();

  internal static void Register(DataHandler data, AnguirusActor actor) { targets[data] = actor; }
  /// <summary>
  /// ReferenceEquals tests for a real null only, since Dictionary.Remove throws on a null key; a
  /// handler whose Unity object is already destroyed is still removed.
  /// </summary>
  internal static void Unregister(DataHandler data) { if(!ReferenceEquals(data, null)) targets.Remove(data); }

  internal static void Install(Harmony hooks) {
    var actorSync = AccessTools.Method(typeof(UnitECSToMonoSyncSystem), "OnUpdate");
    hooks.Patch(actorSync, transpiler: new HarmonyMethod(typeof(AnguirusNativeTargeting), nameof(SyncFromSurface)));
    // SetAttackTarget aims at DataHandler.torso.position; the Kaiju surface
    // point is swapped in at that use site.
    hooks.Patch(AccessTools.Method(typeof(UnitAPI), nameof(UnitAPI.SetAttackTarget)),
      transpiler: new HarmonyMethod(typeof(AnguirusNativeTargeting), nameof(KeepSurfaceAtAttack)));
  }

  static CodeInstruction LoadLocal(int index, bool address = false) {
    return new CodeInstruction(address ? OpCodes.Ldloca : OpCodes.Ldloc, (short)index);
  }

  /// <summary>
  /// Exactly one local of the given type must exist: none or two throw, so a changed method body
  /// stops the patch instead of binding the wrong slot.
  /// </summary>
  static int FindLocal(IList<LocalVariableInfo> locals, Type type) {
    var found = -1;
    foreach(var local in locals) {
      if(local.LocalType != type) continue;
      if(found >= 0) throw new InvalidOperationException("Ambiguous native target sync local: " + type.Name);
      found = local.LocalIndex;
    }
    if(found < 0) throw new InvalidOperationException("Missing native target sync local: " + type.Name);
    return found;
  }

  // After the native CanSee read, the boss surface result replaces it, and a
  // unit already facing the surface skips the native preferred-range branch.
  static IEnumerable<CodeInstruction> SyncFromSurface(IEnumerable<CodeInstruction> source, ILGenerator generator, MethodBase original) {
    var code = new List<CodeInstruction>(source);
    var teamSystem = AccessTools.Field(typeof(UnitECSToMonoSyncSystem), "m_teamSystem");
    var hasTarget = AccessTools.Field(typeof(HasTargetTag), "Target");
    var locals = original.GetMethodBody().LocalVariables;
    var apiLocal = FindLocal(locals, typeof(UnitAPI));
    var tagLocal = FindLocal(locals, typeof(HasTargetTag));
    var dataLocal = FindLocal(locals, typeof(TargetData));
    var directionLocal = FindLocal(locals, typeof(Direction));
    var velocityLocal = FindLocal(locals, typeof(Velocity));
    var sightLocal = FindLocal(locals, typeof(CanSeeTarget));
    var rangeLocal = FindLocal(locals, typeof(Range));
    var canSee = AccessTools.Field(typeof(CanSeeTarget), "CanSee");
    var sightRead = code.FindIndex(instruction => Equals(instruction.operand, canSee));
    var preferred = AccessTools.Field(typeof(TargetData), "TargetInPreferredRange");
    var preferredRead = code.FindIndex(instruction => Equals(instruction.operand, preferred));
    // Only the first CanSee load and first TargetInPreferredRange access are used; the preferred
    // read must be followed by ldc.i4.1 and a labelled conditional branch, whose label is reused
    // as the skip target.
    if(sightRead < 1 || preferredRead <= sightRead || preferredRead + 2 >= code.Count
       || code[sightRead].opcode != OpCodes.Ldfld || code[preferredRead + 1].opcode != OpCodes.Ldc_I4_1
       || code[preferredRead + 2].opcode.FlowControl != FlowControl.Cond_Branch
       || !(code[preferredRead + 2].operand is Label))
      throw new InvalidOperationException("Native TABS target sync signature changed.");
    var apply = AccessTools.Method(typeof(AnguirusNativeTargeting), nameof(ApplySurface));
    // Fresh bool local that ApplySurface writes through its out parameter on every pass through
    // the spliced call.
    var facing = generator.DeclareLocal(typeof(bool));
    var skip = (Label)code[preferredRead + 2].operand;
    for(var i = 0; i < code.Count; ++i) {
      // Inserted right after the CanSee load, so that value is still on the stack and becomes
      // ApplySurface's first argument; the returned int takes its place for the native code that
      // follows. Labels move to the first new instruction so branches to this point also run the
      // call.
      if(i == sightRead + 1) {
        var start = LoadLocal(apiLocal);
        start.labels.AddRange(code[i].labels);
        code[i].labels.Clear();
        yield return start;
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return new CodeInstruction(OpCodes.Ldfld, teamSystem);
        yield return LoadLocal(tagLocal);
        yield return new CodeInstruction(OpCodes.Ldfld, hasTarget);
        yield return LoadLocal(rangeLocal);
        yield return LoadLocal(dataLocal, true);
        yield return LoadLocal(directionLocal, true);
        yield return LoadLocal(velocityLocal, true);
        yield return LoadLocal(sightLocal, true);
        yield return new CodeInstruction(OpCodes.Ldloca, facing);
        yield return new CodeInstruction(OpCodes.Call, apply);
      }
      // When facing is true, control jumps to the label of the branch that follows the comparison
      // with 1, bypassing the instruction before the preferred-range read and the comparison
      // itself.
      if(i == preferredRead - 1) {
        var check = new CodeInstruction(OpCodes.Ldloc, facing);
        check.labels.AddRange(code[i].labels);
        code[i].labels.Clear();
        yield return check;
        yield return new CodeInstruction(OpCodes.Brtrue, skip);
      }
      yield return code[i];
    }
  }

  static IEnumerable<CodeInstruction> KeepSurfaceAtAttack(IEnumerable<CodeInstruction> source) {
    // The target DataHandler stays on the stack; loading this UnitAPI and
    // calling AttackPoint replaces torso.position with a point on the boss
    // hit surface.
    var torso = AccessTools.Field(typeof(DataHandler), nameof(DataHandler.torso));
    var position = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
    var target = AccessTools.Method(typeof(AnguirusNativeTargeting), nameof(AttackPoint));
    var code = new List<CodeInstruction>(source);
    // Only the first torso load is rewritten; ldarg.0 plus the call leave one Vector3 on the
    // stack, the same shape as the removed ldfld and get_position pair, and the ldfld's labels
    // move to the replacement.
    var use = code.FindIndex(instruction => Equals(instruction.operand, torso));
    if(use < 0 || use + 1 >= code.Count || !code[use + 1].Calls(position))
      throw new InvalidOperationException("Native TABS attack aim signature changed.");
    var replacement = new CodeInstruction(OpCodes.Ldarg_0);
    replacement.labels.AddRange(code[use].labels);
    code.RemoveRange(use, 2);
    code.InsertRange(use, new[] { replacement, new CodeInstruction(OpCodes.Call, target) });
    return code;
  }

  static Vector3 AttackPoint(DataHandler target, UnitAPI source) {
    Unit owner;
    var actor = FindTarget(source, target, out owner);
    // Falls back to the torso position when the attacker does not qualify or the boss has no solid
    // collider.
    if(actor && TryFindSurface(actor, AttackOrigin(source, owner), out var point, out _)) return point;
    return target.torso.position;
  }

  // A registered, ready boss is a surface target only for an active,
  // AI-controlled attacker that is its live enemy.
  static AnguirusActor FindTarget(UnitAPI source, DataHandler data, out Unit owner) {
    // Set first so the out parameter is defined on every early return; it can still be non-null
    // when the later checks reject.
    owner = null;
    if(!data || !targets.TryGetValue(data, out var actor) || !actor || !actor.Ready || !source.Active
       || source.IsRemotelyControlled || source.IsPossessed) return null;
    owner = source.GetComponent<Unit>();
    if(!owner || !owner.data || !owner.data.mainRig
       || !AnguirusCombat.LiveEnemy(owner, actor.Owner)) return null;
    return actor;
  }

  // Replaces the native distance, range, facing and sight results for a boss
  // target with values measured to the boss's closest solid surface.
  static int ApplySurface(
    int nativeSight,
    UnitAPI api,
    TeamSystem teams,
    Entity selected,
    Range range,
    ref TargetData targetData,
    ref Direction direction,
    ref Velocity velocity,
    ref CanSeeTarget sight,
    out bool surfaceFacing) {
    surfaceFacing = false;
    // Every early return leaves the native values untouched and facing false.
    if(targets.Count == 0 || selected == Entity.Null) return nativeSight;
    Unit owner;
    var actor = FindTarget(api, teams.GetDataHandler(selected), out owner);
    if(!actor) return nativeSight;
    var origin = AttackOrigin(api, owner);
    if(!TryFindSurface(actor, origin, out var point, out var distance)) return nativeSight;

    var reachable = CanReachSurface(actor, owner, origin, point);
    var toward = AnguirusGroundGuide.Flat(point - owner.data.mainRig.position);

    // Example: a surface 5 m away with AttackRange 4.8 and PreferredRange 3 gives DistanceToTarget
    // 4.7, attack range 1 because 5 <= 5.1, and preferred range 0.
    targetData.DistanceToTarget = distance - 0.3f;
    targetData.TargetInAttackRange = distance <= range.AttackRange + 0.3f ? 1 : 0;
    targetData.TargetInPreferredRange = distance <= range.PreferredRange ? 1 : 0;
    if(reachable) {
      surfaceFacing = true;
      direction.Value = toward.sqrMagnitude > 0.001f ? toward.normalized : owner.transform.forward;
      // Melee units slow near the boss: with PreferredRange 3 and AttackRange 4.8, stop is min(3,
      // 3.12) = 3, so a flat distance of 3.45 from the main rig gives forward speed InverseLerp(3,
      // 3.9, 3.45) = 0.5, reaching 0 at 3 m.
      if(!api.IsRangedUnit && targetData.TargetInAttackRange == 1) {
        var stop = Mathf.Min(range.PreferredRange, range.AttackRange * 0.65f);
        velocity.Value.z = Mathf.InverseLerp(stop, stop + 0.9f, toward.magnitude);
      }
    }
    // A blocked path reports the target as unseen, and this return value replaces the native
    // CanSee read on the stack.
    sight.CanSee = reachable ? 1 : 0;
    return sight.CanSee;
  }

  // Ranged units aim from their weapon; all others from their main rig.
  static Vector3 AttackOrigin(UnitAPI source, Unit unit) {
    return source.IsRangedUnit ? source.GetRightWeaponPosition() : unit.data.mainRig.position;
  }

  /// <summary>
  /// Shared raycast buffer reused by CanReachSurface, which clears it after each query.
  /// </summary>
  static readonly RaycastHit[] sightHits = new RaycastHit[32];
  static bool TryFindSurface(AnguirusActor actor, Vector3 from, out Vector3 point, out float distance) {
    var best = float.PositiveInfinity;
    point = from;
    // Closest point over the actor's solid colliders, pulled slightly inward.
    foreach(var collider in actor.Colliders) {
      if(!AnguirusCombat.IsSolid(collider)) continue;
      // Bounds distance never exceeds the true closest-point distance, so a collider whose box is
      // already farther than the best squared distance is skipped without the exact query.
      if(collider.bounds.SqrDistance(from) > best) continue;
      var candidate = AnguirusCombat.ClosestPoint(collider, from);
      var sqr = (candidate - from).sqrMagnitude;
      if(sqr >= best) continue;
      point = Vector3.MoveTowards(candidate, collider.bounds.center, 0.15f);
      best = sqr;
    }
    // distance is measured to the unshifted closest point. With no solid collider best stays
    // infinite, point equals from, and false is returned.
    distance = Mathf.Sqrt(best);
    return !float.IsInfinity(best);
  }

  // Only the boss's own colliders and the attacker's own colliders may be
  // passed; any other solid hit blocks the path.
  static bool CanReachSurface(AnguirusActor actor, Unit source, Vector3 from, Vector3 point) {
    var span = point - from;
    var metres = span.magnitude;
    // Spans under 0.04 m count as reachable without casting.
    if(metres < 0.04f) return true;
    // The ray ends 0.02 short of the target point; a full buffer counts as blocked, since hits
    // beyond 32 were not returned.
    var count = Physics.RaycastNonAlloc(from, span / metres, sightHits, metres - 0.02f,
      AnguirusCombat.PhysicalLayers, QueryTriggerInteraction.Ignore);
    var clear = count < sightHits.Length;
    for(var i = 0; i < count && clear; ++i) {
      var collider = sightHits[i].collider;
      if(!AnguirusCombat.IsSolid(collider)) continue;
      if(collider.attachedRigidbody == actor.Body) continue;
      if(AnguirusCombat.ColliderOwner(collider) == source) continue;
      clear = false;
    }
    Array.Clear(sightHits, 0, count);
    return clear;
  }
}
}
