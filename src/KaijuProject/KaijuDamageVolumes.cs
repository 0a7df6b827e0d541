/*
 * Marks chosen colliders on a rigidbody as a unit's melee volumes, and patches
 * CollisionWeapon.OnCollisionEnter so that hits through those volumes have a contact power of at
 * least 1. Register attaches or reuses the component on the body and records the owner, any
 * LarvaController and the collider set. Install rewrites the game method once: right after its
 * Mathf.Clamp(x, 0, 2) call, it inserts a call to ContactPower with the collision. That value is
 * passed through unless every check passes. Accepted hits are counted, and low-power ones are
 * counted separately.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using MothraLarva1961;

namespace KaijuProject
{
    /// <summary>Colliders declared as a unit's melee volumes.</summary>
    [DisallowMultipleComponent]
    public sealed class KaijuDamageVolumes : MonoBehaviour
    {
        readonly HashSet<Collider> shapes=new HashSet<Collider>();
        LarvaController larva;
        static bool installed;
        public Unit Owner{get;private set;}
        public Rigidbody Body{get;private set;}
        public int NativeMeleeContacts{get;private set;}
        public int SoftContactsAccepted{get;private set;}

        /// <summary>
        /// Reuses the body's existing component. It clears the old shapes, so registering again
        /// replaces the set rather than merging it, and null colliders are skipped.
        /// </summary>
        public static void Register(Unit owner,Rigidbody body,IEnumerable<Collider> colliders){
            var volumes=body.GetComponent<KaijuDamageVolumes>();
            if(volumes==null)volumes=body.gameObject.AddComponent<KaijuDamageVolumes>();
            volumes.Owner=owner;volumes.Body=body;
            volumes.larva=owner.GetComponent<LarvaController>();
            volumes.shapes.Clear();
            foreach(Collider collider in colliders)if(collider!=null)volumes.shapes.Add(collider);
        }
        /// <summary>
        /// Disabled colliders and triggers never count, even when registered.
        /// </summary>
        public bool Contains(Collider collider){return collider!=null&&collider.enabled&&!collider.isTrigger&&shapes.Contains(collider);}

        internal static void Install(){
            if(installed)return;
            var target=AccessTools.Method(typeof(CollisionWeapon),"OnCollisionEnter",new[]{typeof(Collision)});
            var transpiler=new HarmonyMethod(typeof(KaijuDamageVolumes),nameof(MeleePowerGate));
            new Harmony("cynovo.kaiju.hitvolume").Patch(target,transpiler:transpiler);
            installed=true;
        }

        /// <summary>
        /// Finds the first call to Mathf.Clamp(float, float, float) whose two preceding
        /// instructions load 0f and 2f. The clamped result is left on the stack and becomes
        /// ContactPower's first argument. Ldarg_1 pushes the Collision parameter, because argument
        /// 0 is the instance.
        /// </summary>
        static IEnumerable<CodeInstruction> MeleePowerGate(IEnumerable<CodeInstruction> source){
            var list=new List<CodeInstruction>(source);
            var clamp=AccessTools.Method(typeof(Mathf),nameof(Mathf.Clamp),new[]{typeof(float),typeof(float),typeof(float)});
            var contact=AccessTools.Method(typeof(KaijuDamageVolumes),nameof(ContactPower));
            bool patched=false;
            for(int i=0;i<list.Count;i++){
                yield return list[i];
                if(!patched&&i>=2&&list[i].Calls(clamp)&&list[i-1].opcode==OpCodes.Ldc_R4&&(float)list[i-1].operand==2f&&list[i-2].opcode==OpCodes.Ldc_R4&&(float)list[i-2].operand==0f){
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call,contact);
                    patched=true;
                }
            }
            // This is an iterator, so the exception is raised only after every instruction has
            // been yielded, while Harmony consumes the sequence.
            if(!patched)throw new System.InvalidOperationException("Native CollisionWeapon impact gate signature changed.");
        }

        /// <summary>
        /// Raises an accepted hit to at least 1. For example, a native 0.3 returns 1 and counts as
        /// a soft contact, while 1.5 returns 1.5 unchanged.
        /// </summary>
        static float ContactPower(float native,Collision collision){
            if(collision==null||collision.rigidbody==null)return native;
            var volumes=collision.rigidbody.GetComponent<KaijuDamageVolumes>();
            // The component must belong to the hit rigidbody itself, and the hit collider must be
            // one of its registered volumes.
            if(volumes==null||volumes.Body!=collision.rigidbody||!volumes.Contains(collision.collider))return native;
            var owner=volumes.Owner;
            // Dead or missing owners, and any state other than BattleState, keep the game's
            // value.
            if(owner==null||owner.dead||owner.data==null||owner.data.Dead||owner.data.health<=0f)return native;
            var state=ServiceLocator.GetService<GameStateManager>();
            if(state==null||state.GameState!=GameState.BattleState)return native;
            volumes.NativeMeleeContacts++;
            if(native<1f)volumes.SoftContactsAccepted++;
            // The native value is recorded before the floor is applied, and only when the owner
            // has a LarvaController.
            if(volumes.larva!=null)LarvaHitRouting.Record(native);
            return Mathf.Max(1f,native);
        }
    }
}
