/*
 * Ties a caster Unit's silk use to that unit's life. Bind subscribes to the unit's health handler.
 * The component then disables itself once the unit dies or LarvaSilkStatus.Usable rejects it.
 * Every disable or destroy unsubscribes, clears the owner and passes the previous owner to
 * LarvaSilkStatus.ReleaseCaster.
 */
using Landfall.TABS;
using UnityEngine;

namespace MothraLarva1961
{
    [DisallowMultipleComponent]
    public sealed class SilkCasterLifetime : MonoBehaviour
    {
        private Unit owner;
        private HealthHandler health;

        /// <summary>
        /// unit must be non-null because unit.data is read directly; rebinding to the same handler
        /// returns early so UnitDied is never subscribed twice.
        /// </summary>
        internal void Bind(Unit unit)
        {
            owner = unit;
            enabled = true;
            HealthHandler current = unit.data.healthHandler;
            if (health == current)
            {
                return;
            }
            Unsubscribe();
            health = current;
            if (health != null)
            {
                health.UnitDied += OnDied;
            }
        }

        /// <summary>
        /// owner is cleared before enabled goes false, so the OnDisable that follows passes null to
        /// ReleaseCaster.
        /// </summary>
        internal void StopTracking()
        {
            Unsubscribe();
            owner = null;
            enabled = false;
        }

        private void Update()
        {
            if (!LarvaSilkStatus.Usable(owner))
            {
                enabled = false;
            }
        }

        private void OnDied(Unit unit)
        {
            enabled = false;
        }

        private void OnDisable()
        {
            Unsubscribe();
            Unit lastOwner = owner;
            owner = null;
            LarvaSilkStatus.ReleaseCaster(lastOwner);
        }

        private void OnDestroy()
        {
            Unsubscribe();
            Unit lastOwner = owner;
            owner = null;
            LarvaSilkStatus.ReleaseCaster(lastOwner);
        }

        private void Unsubscribe()
        {
            if (health != null)
            {
                health.UnitDied -= OnDied;
            }
            health = null;
        }
    }
}
