// Stands in for the game's code: the MonoBatch service, which drives batched behaviours from one update loop.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.MonoBatch
{
    /// <summary>A behaviour whose per-step work the <see cref="MonoBatchService"/> runs; it enters the batch on Awake.</summary>
    public abstract class BatchedMonobehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
            MonoBatchService service = ServiceLocator.GetService<MonoBatchService>();
            if (service != null) service.AddBatchedBehaviour(this);
        }

        protected virtual void OnDestroy()
        {
            MonoBatchService service = ServiceLocator.GetService<MonoBatchService>();
            if (service != null && service.Contains(this)) service.RemoveBatchedBehaviour(this);
        }

        /// <summary>The behaviour's physics-step work, run by the service.</summary>
        public virtual void BatchedFixedUpdate() { }
    }

    /// <summary>Runs every batched behaviour's <see cref="BatchedMonobehaviour.BatchedFixedUpdate"/> once per physics step.</summary>
    public class MonoBatchService : MonoBehaviour
    {
        readonly Dictionary<BatchedMonobehaviour, int> m_slots = new Dictionary<BatchedMonobehaviour, int>();
        readonly List<BatchedMonobehaviour> m_batch = new List<BatchedMonobehaviour>();

        public bool Contains(BatchedMonobehaviour behaviour) => !ReferenceEquals(behaviour, null) && m_slots.ContainsKey(behaviour);

        public void AddBatchedBehaviour(BatchedMonobehaviour behaviour)
        {
            if (behaviour == null || m_slots.ContainsKey(behaviour)) return;
            m_slots.Add(behaviour, m_batch.Count);
            m_batch.Add(behaviour);
        }

        /// <summary>Takes a behaviour out of the batch; throws KeyNotFoundException for one that is not in it.</summary>
        public void RemoveBatchedBehaviour(BatchedMonobehaviour behaviour)
        {
            int slot = m_slots[behaviour];
            m_slots.Remove(behaviour);
            m_batch.RemoveAt(slot);
            for (int i = slot; i < m_batch.Count; i++) m_slots[m_batch[i]] = i;
        }

        void FixedUpdate()
        {
            for (int i = 0; i < m_batch.Count; i++)
            {
                BatchedMonobehaviour behaviour = m_batch[i];
                if (behaviour != null && behaviour.isActiveAndEnabled) behaviour.BatchedFixedUpdate();
            }
        }
    }
}
