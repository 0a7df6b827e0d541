/*
 * Acts as a damage target for a Mothra unit. Collisions are passed to the owner's dive effects,
 * and damage is forwarded to the owner's health handler.
 */
using Landfall.TABS;
using UnityEngine;

namespace Mothra1961.Flight
{
    public sealed class MothraDamageRelay : Damagable
    {
        public Unit Owner;

        void OnCollisionEnter(Collision c)
        {
            if (Owner == null)
            {
                return;
            }

            var effects = Owner.GetComponent<MothraDiveEffects>();
            if (effects != null)
            {
                effects.ReportCollision(c);
            }
        }

        public override void TakeDamage(float amount, Vector3 direction, Unit source, DamageType type)
        {
            // Damage is dropped whenever MothraFlightController.Alive rejects the owner.
            if (!MothraFlightController.Alive(Owner))
            {
                return;
            }

            // Only positive amounts warn the flight controller. Zero or negative amounts still
            // reach the health handler below.
            if (amount > 0f)
            {
                var flight = Owner.GetComponent<MothraFlightController>();
                if (flight != null)
                {
                    flight.NotifyIncomingImpulse();
                }
            }

            Owner.data.healthHandler.TakeDamage(amount, direction, source, type);
        }
    }
}
