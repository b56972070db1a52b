namespace SOLDEVO.Briefcase.Common
{
	using System;
	using System.Text.RegularExpressions;

    
	/// <summary>
	/// Вспомогательные функции для работы с БД ДЕЛО
	/// </summary>
	public static class DeloVersionHelper
    {
        /// <summary>
        /// Matches the first "digits.digits" pair anywhere in the string, so "8.10.2" yields
        /// version 8, sub-version 10.
        /// </summary>
        private static readonly Regex DBVersionReg = new Regex(@"(?<Version>[0-9]+)\.(?<SubVersion>[0-9]+)", RegexOptions.Compiled);

        /// <summary>
		/// Поддержка функций версии 8.1.1
		/// </summary>
		/// <param name="ver">версия в строковом представлении</param>
		/// <returns>поддерживает ли</returns>
		public static bool CheckSupport811(string ver)
		{
		    // Match throws on a null string; a string with no "digits.digits" pair returns false
		    // below.
		    var m = DBVersionReg.Match(ver);
		    if (!m.Success)
		    {
		        return false;
		    }
            // Int32.Parse throws OverflowException when the digit run exceeds the int range.
            int version = Int32.Parse(m.Groups["Version"].Value);
            int subVersion = Int32.Parse(m.Groups["SubVersion"].Value);

            // Only 8.9 and 8.10 are rejected; every other parsed version, including 7.x and 8.1,
            // counts as supported.
            if (version == 8)
				if (subVersion == 9 || subVersion == 10)
					return false;
			return true;
		}

	    /// <summary>
		/// Поддержка функций версии 12.0
		/// </summary>
		/// <param name="ver">версия в строковом представлении</param>
		/// <returns>поддерживает ли</returns>
		public static bool CheckSupport120(string ver)
        {
            var m = DBVersionReg.Match(ver);
            if (!m.Success)
            {
                return false;
            }
            // Only the major number is checked; "12.0" and "12.99" both pass, "11.9" does not.
            int version = Int32.Parse(m.Groups["Version"].Value);

            if (version >= 12)
                return true;
            return false;
        }

		/// <summary>
		/// Поддержка функций версии 13.0
		/// </summary>
		/// <param name="ver">версия в строковом представлении</param>
		/// <returns>поддерживает ли</returns>
		public static bool CheckSupport130(string ver)
		{
            var m = DBVersionReg.Match(ver);
            if (!m.Success)
            {
                return false;
            }
            // Major number only: "13.0" passes, "12.5" fails.
            int version = Int32.Parse(m.Groups["Version"].Value);

            if (version >= 13)
                return true;
            return false;
        }

        /// <summary>
        /// Поддержка функций версии 14.0
        /// </summary>
        /// <param name="ver">версия в строковом представлении</param>
        /// <returns>поддерживает ли</returns>
        public static bool CheckSupport140(string ver)
        {
            var m = DBVersionReg.Match(ver);
            if (!m.Success)
            {
                return false;
            }
            // Major number only: "14.1" passes, "13.9" fails.
            int version = Int32.Parse(m.Groups["Version"].Value);

            if (version >= 14)
                return true;
            return false;
        }
    }
}
