/*
 * Three integer periods added to the email base settings. XmlIgnore keeps each of them out of
 * XmlSerializer reading and writing.
 */
using System;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common
{
    [Serializable]
    public sealed class CleaningSettings : EmailBaseSettings
    {
        #region Свойства
        [XmlIgnore]
        public int LivePeriod { get; set; }

        [XmlIgnore]
        public int CleanPeriod { get; set; }

        [XmlIgnore]
        public int WaitDeliveredPeriod { get; set; }
        #endregion // Свойства
    }
}
