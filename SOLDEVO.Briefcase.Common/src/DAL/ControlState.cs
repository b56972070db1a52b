using System;

namespace SOLDEVO.Briefcase.Common.DAL
{
    ///<summary>
    /// Состояние контроля документа.
    ///</summary>
     [Serializable]
    public enum ControlState
    {
        /// <summary>
        /// Нет контроля.
        /// </summary>
        NoControl = 0,
        /// <summary>
        /// На контроле.
        /// </summary>
        UnderControl,
        /// <summary>
        /// С контроля снято.
        /// </summary>
        EndedControl
    }
}
