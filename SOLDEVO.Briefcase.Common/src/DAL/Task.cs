/*
 * Defines the instruction (resolution) entities attached to a document: Task links to its Document
 * and parent ids and owns lists of Executor and AdditionalField, plus a Control and a Category.
 * Task, Executor, ExecutionStatus and Category derive from DeloEntity and share one identity rule.
 * Equals, GetHashCode, == and != all depend on LID alone, so two instances with equal LID count as
 * the same entity whatever their other properties hold. Control does not derive from DeloEntity
 * and overrides nothing, so it compares by reference.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// Поручение (резолюция) по документу
    /// </summary>
    public class Task : DeloEntity
    {
        /// <summary>
        /// Both lists start empty so callers can add executors or fields right after construction;
        /// the setters still accept null, so a later assignment can undo this.
        /// </summary>
        public Task()
        {
            Executor = new List<Executor>();
            AdditionalField = new List<AdditionalField>();
        }

        /// <summary>
        /// Документ
        /// </summary>
        public virtual Document Document { get; set; }

        /// <summary>
        /// Идентификатор поручения
        /// </summary>
        public virtual string TaskID { get; set; }

        public virtual bool Key { get; set; }

        /// <summary>
        /// Идентификатор документа
        /// </summary>
        public virtual string DocumentID { get; set; }

        /// <summary>
        /// Идентификатор родителя
        /// </summary>
        public virtual string ParentID { get; set; }

        /// <summary>
        /// Тип поручения
        /// </summary>
        public virtual TaskType? Type { get; set; }

        public virtual bool? Privacy { get; set; }

        /// <summary>
        /// Номер
        /// </summary>
        public virtual string Number { get; set; }

        /// <summary>
        /// Автор резолюции
        /// </summary>
        public virtual ResolutionAuthor Author { get; set; }

        /// <summary>
        /// Текст
        /// </summary>
        public virtual string Text { get; set; }

        /// <summary>
        /// Исполнители
        /// </summary>
        public virtual IList<Executor> Executor { get; set; }

        /// <summary>
        /// Дополнительные поля
        /// </summary>
        public virtual IList<AdditionalField> AdditionalField { get; set; }

        /// <summary>
        /// Контроль
        /// </summary>
        public virtual Control Control { get; set; }

        /// <summary>
        /// Примечание
        /// </summary>
        public virtual string Note { get; set; }

        /// <summary>
        /// Категория
        /// </summary>
        public virtual Category Category { get; set; }

        public virtual string ParentDocumentID { get; set; }

        public virtual string ParentTaskID { get; set; }

        /// <summary>
        /// Признак проекта
        /// </summary>
        public virtual bool IsProject { get; set; }

        /// <summary>
        /// XmlIgnore keeps Weight out of XmlSerializer output and input, so it is never restored
        /// from XML; the nullable type lets null mean no weight set.
        /// </summary>
        [XmlIgnore]
        public virtual int? Weight { get; set; }

        /// <summary>
        /// Compares LID only, with ordinal string equality; two Tasks whose LID is null are equal,
        /// since string.Equals(null, null) returns true. Example: Task{LID="1", Text="a"} equals
        /// Task{LID="1", Text="b"}.
        /// </summary>
        protected bool Equals(Task other)
        {
            return string.Equals(LID, other.LID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Requires an exact runtime type match, so a subclass of Task with the same LID is not
            // equal to a plain Task, which keeps Equals symmetric in both directions.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            // The cast cannot fail here because the types matched above.
            return Equals((Task)obj);
        }

        public override int GetHashCode()
        {
            // A null LID hashes to 0, matching Equals, which treats two null LIDs as equal; the
            // hash follows LID, so changing LID on an instance already stored as a HashSet or
            // Dictionary key makes it unfindable there.
            return LID != null ? LID.GetHashCode() : 0;
        }

        public static bool operator ==(Task left, Task right)
        {
            // Object.Equals checks both operands for null before calling the override, so null ==
            // null is true and task == null is false without throwing.
            return Object.Equals(left, right);
        }

        public static bool operator !=(Task left, Task right)
        {
            return !Object.Equals(left, right);
        }
    }

    /// <summary>
    /// Исполнитель поручения
    /// </summary>
    public class Executor : DeloEntity
    {
        /// <summary>
        /// Ответственный исполнитель
        /// </summary>
        public virtual bool Responsible { get; set; }

        public virtual int ISN_DEPARTMENT { get; set; }

        public virtual Contact Contact { get; set; }

        public virtual string Text { get; set; }

        public virtual DateTime? Date { get; set; }

        /// <summary>
        /// Статус исполнения
        /// </summary>
        public virtual ExecutionStatus Status { get; set; }

        /// <summary>
        /// Same LID-only rule as Task: Responsible, Contact, Date and Status play no part in
        /// equality.
        /// </summary>
        protected bool Equals(Executor other)
        {
            return string.Equals(LID, other.LID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((Executor)obj);
        }

        public override int GetHashCode()
        {
            // Null LID hashes to 0, consistent with Equals.
            return LID != null ? LID.GetHashCode() : 0;
        }

        public static bool operator ==(Executor left, Executor right)
        {
            return Object.Equals(left, right);
        }

        public static bool operator !=(Executor left, Executor right)
        {
            return !Object.Equals(left, right);
        }
    }

    /// <summary>
    /// Статус исполнения
    /// </summary>
    public class ExecutionStatus : DeloEntity
    {
        public virtual string Text { get; set; }

        /// <summary>
        /// Only LID decides equality; Text is ignored, so two statuses with the same LID and
        /// different texts compare equal.
        /// </summary>
        protected bool Equals(ExecutionStatus other)
        {
            return string.Equals(LID, other.LID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((ExecutionStatus)obj);
        }

        public override int GetHashCode()
        {
            return LID != null ? LID.GetHashCode() : 0;
        }

        public static bool operator ==(ExecutionStatus left, ExecutionStatus right)
        {
            return Object.Equals(left, right);
        }

        public static bool operator !=(ExecutionStatus left, ExecutionStatus right)
        {
            return !Object.Equals(left, right);
        }
    }

    /// <summary>
    /// Контроль поручения
    /// </summary>
    public class Control
    {
        /// <summary>
        /// Control has no identity overrides, so two instances are equal only when they are the
        /// same object.
        /// </summary>
        public virtual ControlState? State { get; set; }

        public virtual Contact Contact { get; set; }

        /// <summary>
        /// Плановая дата
        /// </summary>
        public virtual DateTime? Deadline { get; set; }

        public virtual string Summary { get; set; }

        /// <summary>
        /// Фактическая дата
        /// </summary>
        public virtual DateTime? FactDate { get; set; }

        public virtual string Resume { get; set; }
    }

    /// <summary>
    /// Категория поручения
    /// </summary>
    public class Category : DeloEntity
    {
        public virtual string Text { get; set; }

        /// <summary>
        /// LID-only equality like the other DeloEntity types; Text is ignored.
        /// </summary>
        protected bool Equals(Category other)
        {
            return string.Equals(LID, other.LID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((Category)obj);
        }

        public override int GetHashCode()
        {
            return LID != null ? LID.GetHashCode() : 0;
        }

        /// <summary>
        /// Delegates to Object.Equals, so null operands are handled before the override runs.
        /// </summary>
        public static bool operator ==(Category left, Category right)
        {
            return Object.Equals(left, right);
        }

        public static bool operator !=(Category left, Category right)
        {
            return !Object.Equals(left, right);
        }
    }
}
