/*
 * Holds one event of the export passport: its type, entity and sub-entity numbers, a key, and the
 * finished, control, for-controller and for-responsible flags, in a serializable class with no
 * logic.
 */
using System;
using SOLDEVO.Briefcase.Common.AdditionalTypes;

namespace SOLDEVO.Briefcase.WF.Types.Events
{
    /// <summary>
    /// Событие в паспорте выгрузки (ExportInfo)
    /// </summary>
    [Serializable]
    public class Event
    {
        public EventType EventType { get; set; }
        public int IsnEntity { get; set; }
        public int IsnSubEntity { get; set; }
        public string Key { get; set; }
        public bool Finished { get; set; }
        public bool Control { get; set; }
        public bool ForController { get; set; }
        public bool ForResponsible { get; set; }
    }
}
