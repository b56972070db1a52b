using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
	/// <summary>
	/// The name begins with a Cyrillic letter С, so typing a Latin C will not find it.
	/// </summary>
	public enum СVisaType
	{
		[Description("Обычный")]
		Standard = 0,

		[Description("Согласен")]
		Accept,

		[Description("Не согласен")]
		Decline
	}
}
