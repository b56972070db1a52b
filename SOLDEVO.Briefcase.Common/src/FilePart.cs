using System;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Часть большого файла для обмена
    /// </summary>
    public class FilePart : IPersistent
    {
        /// <summary>
        /// Fixed part size constant used by this type.
        /// </summary>
        public const int PartSize = 50; 

        /// <summary>
        /// Номер части
        /// </summary>
        public virtual FilePartId FilePartId { get; set; }

        /// <summary>
        /// Отправка завершена
        /// </summary>
        public virtual bool Sent { get; set; }

        /// <summary>
        /// Путь к файлу, если порция еще не считана или не отправлена
        /// </summary>
        public virtual string Path { get; set; }

        /// <summary>
        /// Размер файла в байтах
        /// </summary>
        public virtual long Length { get; set; }

        /// <summary>
        /// Идентификатор отправителя
        /// </summary>
        public virtual string SourceId { get; set; }

        /// <summary>
        /// Приоритет
        /// </summary>
        public virtual float Priority { get; set; }

        /// <summary>
        /// Изменен
        /// </summary>
        public virtual DateTime Changed { get; set; }

        /// <summary>
        /// Two parts are equal exactly when their composite keys are equal; Sent, Path and the
        /// other fields are not compared.
        /// </summary>
        protected bool Equals(FilePart other)
        {
            return Equals(FilePartId, other.FilePartId);
        }

        public override bool Equals(Object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact runtime type match is required, so a subclass or proxy of a different type
            // never compares equal.
            if (obj.GetType() != GetType()) return false;
            return Equals((FilePart)obj);
        }

        public override int GetHashCode()
        {
            // A part with no key hashes to 0, so all unkeyed parts land in the same hash bucket.
            return (FilePartId != null) ? FilePartId.GetHashCode() : 0;
        }

        /// <summary>
        /// This operator goes through object.Equals, so two nulls compare equal and a null compared
        /// with a part does not.
        /// </summary>
        public static bool operator ==(FilePart left, FilePart right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(FilePart left, FilePart right)
        {
            return !Equals(left, right);
        }
    }
}
