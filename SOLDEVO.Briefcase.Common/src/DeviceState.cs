namespace SOLDEVO.Briefcase.Common
{
	using System;

	/// <summary>
	/// Техническое состояние устройства пользователя
	/// </summary>
	public class DeviceState : IPersistent
	{
		// fields
		/// <summary>
		/// Уникальный идентификатор
		/// </summary>
		public virtual Guid Id
		{ 
			get; 
			set; 
		}

		/// <summary>
		/// Уровень заряда батареи
		/// </summary>
		public virtual string BatteryLevel
		{
			get;
			set;
		}

		/// <summary>
		/// Состояние батареи
		/// </summary>
		public virtual string BatteryState
		{
			get;
			set;
		}

		/// <summary>
		/// Уровень сигнала сотовой сети
		/// </summary>
		public virtual string Network
		{
			get;
			set;
		}

		/// <summary>
		/// Свободная оперативная память
		/// </summary>
		public virtual string FreeRam
		{
			get;
			set;
		}

		/// <summary>
		/// Свободное место на диске
		/// </summary>
		public virtual string FreeSpase
		{
			get;
			set;
		}

		/// <summary>
		/// Email пользователя
		/// </summary>
		public virtual string Email
		{
			get;
			set;
		}

		/// <summary>
		/// Время обновления состояния
		/// </summary>
		public virtual DateTime  Changed
		{ 
			get; 
			set; 
		}

		/// <summary>
		/// Declared as a new virtual ToString rather than an override, so calls through an object
		/// reference still use Object.ToString.
		/// </summary>
		public virtual string ToString()
		{
			return "Email: " + Email + "; BL: " + BatteryLevel + "; BS" + BatteryState + "; C: " + Network + "; FR: " + FreeRam + "; FS: " + FreeSpase;
		}
	}
}
