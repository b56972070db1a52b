using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common
{
	/// <summary>
	/// сообщение
	/// </summary>
	public class NewsData
	{
		/// <summary>
		/// Идентификатор
		/// </summary>
		public virtual Guid Id { get; set; }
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
			// Same list for XmlSerializer when possible, otherwise a copy; null when Attachments is null.
			get { return Attachments == null ? null : (Attachments as List<Attachment> ?? Attachments.ToList()); }
			set { Attachments = value; }
		}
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
