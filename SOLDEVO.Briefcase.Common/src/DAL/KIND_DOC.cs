namespace SOLDEVO.Briefcase.Common.DAL
{
    /// <summary>
	/// Вид документа.
	/// </summary>
    public enum KIND_DOC
    {
		/// <summary>
		/// Входящий.
		/// </summary>
        INP = 1,
		/// <summary>
		/// Исходящий письмо.
		/// </summary>
        LET = 2,
		/// <summary>
		/// Исходящий.
		/// </summary>
		OUT = 3,
		/// <summary>
		/// Резолюция.
		/// </summary>
		RES = 4,
		/// <summary>
		/// Проект резолюции.
		/// </summary>
		PRJ = 7,
		/// <summary>
		/// Проект резолюции (имя, под которым 004 читает PRJ).
		/// </summary>
		Project = PRJ,
		/// <summary>
		/// Имена видов документа, под которыми их читает выгрузка 004 (ExportConverter).
		/// </summary>
		KDT_INCOME = INP,
		OBJ_INCOME = LET,
		KDT_OUTCOME = OUT,
		KDT_PROJECT = PRJ,
		/// <summary>
		/// Внутренний.
		/// </summary>
		OBJ_OUTCOME = 5
    }
}
