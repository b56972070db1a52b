/*
 * Lists the wizard's operations with their display names and holds the selected one, which
 * RunOperation reads to choose between loading and unloading.
 */
using System.Collections.Generic;

namespace SOLDEVO.Briefcase.Setup.Helpers
{
	/// <summary>
	/// Операции мастера и выбранная операция.
	/// </summary>
	public static class OperationHelper
	{
		public enum OperationId
		{
			Install,
			Update,
			UnloadDll,
			LoadDll
		}

		/// <summary>
		/// Only the display name is stored; Program copies it to the session value OperationName.
		/// </summary>
		public class Operation
		{
			public string Name { get; set; }
		}

		public static readonly Dictionary<OperationId, Operation> Operations = new Dictionary<OperationId, Operation>
		{
			{ OperationId.Install, new Operation { Name = "Установка подсистемы \"Портфель руководителя\"" } },
			{ OperationId.Update, new Operation { Name = "Повторная загрузка библиотек подсистемы \"Портфель руководителя\"" } },
			{ OperationId.UnloadDll, new Operation { Name = "Выгрузка библиотек подсистемы \"Портфель руководителя\"" } },
			{ OperationId.LoadDll, new Operation { Name = "Загрузка библиотек подсистемы \"Портфель руководителя\"" } },
		};

		/// <summary>
		/// A static value shared by all pages and the worker thread; Program sets it to Install at
		/// startup.
		/// </summary>
		public static OperationId CurrentOperationId { get; set; }
	}
}
