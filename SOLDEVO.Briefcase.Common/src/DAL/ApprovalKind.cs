/*
 * Approval kinds numbered from one, so the default zero names neither.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
	public enum ApprovalKind
	{
		Sign = 1,

		Visa = 2
	};
}
