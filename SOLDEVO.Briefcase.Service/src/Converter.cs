namespace SOLDEVO.Briefcase.Service
{
	using System.CodeDom.Compiler;

	using SOLDEVO.Briefcase.Common;
	using SOLDEVO.Briefcase.WF;

	using NHibernate;

	/// <summary>
	/// Текст сообщений о посылках для устройства
	/// </summary>
	internal static class Converter
	{
		/// <summary>Текст сообщения TITLE о готовой посылке (или null, если её файлов нет)</summary>
		public static string GetTitleMessageText(Parcel parcel)
		{
			using (ISession session = NHibernateHelper.OpenSession())
			{
				return parcel.GetMessageText((CompilerResults)ConverterService.CompilerResults, ConverterService.Settings, false, new UserRepository(), session);
			}
		}
	}
}
