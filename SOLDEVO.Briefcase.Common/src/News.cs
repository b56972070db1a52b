using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common
{
	/// <summary>
	/// сообщения
	/// </summary>
	[Serializable]
	public class News : IPersistent
	{
		/// <summary>
		/// Идентификатор
		/// </summary>
		public virtual Guid Id { get; set; }
		/// <summary>
		/// Дата публикации
		/// </summary>
		[DisplayName("Дата публикации")]
		public virtual DateTime Date { get; set; }
		/// <summary>
		/// Заголовок
		/// </summary>
		[DisplayName("Заголовок")]
		public virtual string Title { get; set; }
		/// <summary>
		/// Текст сообщения
		/// </summary>
		[DisplayName("Текст")]
		public virtual string Text { get; set; }
		/// <summary>
		/// Тип
		/// </summary>
		[DisplayName("Тип")]
		public virtual NewsTypes Type { get; set; }
		/// <summary>
		/// Вложения
		/// </summary>
		[XmlIgnore]
		public virtual IList<Attachment> Attachments { get; set; }
		/// <summary>
		/// Суррогат автосвойства Attachments для сериализации
		/// </summary>
		[XmlElement(ElementName = "Attachments")]
		public virtual List<Attachment> _Attachments
		{
			// Returns the same list when possible so XmlSerializer fills Attachments itself; a copy otherwise.
			get { return Attachments == null ? null : Attachments as List<Attachment> ?? Attachments.ToList(); }
			// The deserialized list becomes Attachments directly.
			set { Attachments = value; }
		}
		/// <summary>
		/// Группы пользователей (в перспективе)
		/// </summary>
		[XmlIgnore]
		public virtual IList<UserGroup> Groups { get; set; }
		/// <summary>
		/// Пользователи, которым предназначалось (или не предназначалось) сообщение
		/// </summary>
		[XmlIgnore]
		public virtual IList<User> Users { get; set; }
		/// <summary>
		/// Состояние
		/// </summary>
		[DisplayName("Состояние")]
		public virtual NewsStates State { get; set; }
		/// <summary>
		/// Дата изменения
		/// </summary>
		[DisplayName("Дата изменения")]
		public virtual DateTime Changed { get; set; }

	}
}
