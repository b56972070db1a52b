/*
 * Value kinds for additional fields: text, date, decimal or flag.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
	public enum AdditionalFieldType
	{
		Text,

		Date,

		Decimal,

		Flag
	}
}
