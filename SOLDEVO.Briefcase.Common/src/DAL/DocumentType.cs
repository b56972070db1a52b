/*
 * Three document categories, numbered implicitly from zero in declaration order.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
	public enum DocumentType
	{
		Created,
		Incoming,
		Project
	}
}
