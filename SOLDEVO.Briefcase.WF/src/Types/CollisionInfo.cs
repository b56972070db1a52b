/*
 * Carries the data for one collision notice as settable properties: the kind and text of the
 * error, and where the request came from (request folder, parent email path and sender, or the
 * HTTP flag). It also holds the event and sub-entity, the users in collision, the chief's name,
 * the delivery wait and the document's number, optional date and group. It is marked serializable.
 */
using System;
using System.Collections.Generic;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;

namespace SOLDEVO.Briefcase.WF.Types
{
    /// <summary>
    /// Сведения о коллизии, по которым SendCollisionActivity строит уведомление
    /// </summary>
    [Serializable]
    public class CollisionInfo
    {
        public CollisionType CollisionType { get; set; }
        public string ErrorText { get; set; }
        /// <summary>
        /// Папка запроса (HttpOut/адрес/ключ)
        /// </summary>
        public string RequestDir { get; set; }
        public string ParentEmailPath { get; set; }
        public string ParentEmailFrom { get; set; }
        public bool HttpTransport { get; set; }
        public EventType EventType { get; set; }
        public int IsnSubEntity { get; set; }
        public List<User> CollisionUsers { get; set; }
        public string ChiefFio { get; set; }
        /// <summary>
        /// Время ожидания доставки, часов
        /// </summary>
        public int WaitDeliveredPeriod { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime? DocumentDateTime { get; set; }
        public string DocumentGroup { get; set; }
    }
}
