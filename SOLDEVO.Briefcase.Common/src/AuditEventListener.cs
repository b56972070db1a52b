/*
 * Stamps the Changed time on every IPersistent entity just before NHibernate inserts or updates
 * it. Both hooks take the same route: they skip other entities, write the current local time into
 * the event's State array through Set, copy the same value onto the entity object, and return
 * false so the operation is not vetoed. The async hooks only wrap the synchronous ones.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NHibernate.Event;
using NHibernate.Persister.Entity;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Обработчик изменения и вставки
    /// </summary>
// ReSharper disable once ClassNeverInstantiated.Global
    public class AuditEventListener : IPreUpdateEventListener, IPreInsertEventListener
    {
        /// <summary>
        /// Обработчик изменения
        /// </summary>
        /// <param name="event"></param>
        /// <returns></returns>
        public bool OnPreUpdate(PreUpdateEvent @event)
        {
            var item = @event.Entity as IPersistent;
            if (item == null)
            {
                return false;
            }
            var now = DateTime.Now;
            // State is the snapshot NHibernate writes to the row, so changing only the entity at
            // this point would not reach this statement.
            Set(@event.Persister, @event.State, "Changed", now);
            // Keeps the in-memory object in step with the value just written to State.
            item.Changed = now;
            return false;
        }
        /// <summary>
        /// Обработчик вставки
        /// </summary>
        /// <param name="event"></param>
        /// <returns></returns>
        public bool OnPreInsert(PreInsertEvent @event)
        {
            var item = @event.Entity as IPersistent;
            if (item == null)
            {
                return false;
            }
            var now = DateTime.Now;
            Set(@event.Persister, @event.State, "Changed", now);
            item.Changed = now;
            return false;
        }

        /// <summary>
        /// Обработчик изменения (асинхронный вызов NHibernate 5)
        /// </summary>
        public Task<bool> OnPreUpdateAsync(PreUpdateEvent @event, CancellationToken cancellationToken)
        {
            return Task.FromResult(OnPreUpdate(@event));
        }

        /// <summary>
        /// Обработчик вставки (асинхронный вызов NHibernate 5)
        /// </summary>
        public Task<bool> OnPreInsertAsync(PreInsertEvent @event, CancellationToken cancellationToken)
        {
            return Task.FromResult(OnPreInsert(@event));
        }

        private void Set(IEntityPersister persister, object[] state, string propertyName, object value)
        {
            // Nothing happens when the mapping has no property named Changed.
            var index = Array.IndexOf(persister.PropertyNames, propertyName);
            if (index == -1)
                return;
            state[index] = value;
        }

    }
}
