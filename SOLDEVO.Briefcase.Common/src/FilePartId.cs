/*
 * Gives a file part's four-value identity value semantics, so two instances with the same Id,
 * Index, Count and Addressee compare equal and hash alike.
 */
namespace SOLDEVO.Briefcase.Common
{
    public class FilePartId
    {

        /// <summary>
        /// идентификатор файла, к которому относится часть
        /// </summary>
        public virtual string Id { get; set; }

        /// <summary>
        /// Порядковый номер части
        /// </summary>
        public virtual int Index { get; set; }

        /// <summary>
        /// Количество частей
        /// </summary>
        public virtual int Count { get; set; }

        /// <summary>
        /// Получатель
        /// </summary>
        public virtual string Addressee { get; set; }

        protected bool Equals(FilePartId other)
        {
            // string.Equals treats two nulls as equal, so parts with a null Id or Addressee still
            // match each other.
            return string.Equals(Id, other.Id) && Index == other.Index && Count == other.Count && string.Equals(Addressee, other.Addressee);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((FilePartId)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Folds the fields in the same order Equals compares them: multiply by 397, then
                // XOR. unchecked lets the products wrap instead of throwing, and null strings
                // contribute 0.
                int hashCode = (Id != null ? Id.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Index;
                hashCode = (hashCode * 397) ^ Count;
                hashCode = (hashCode * 397) ^ (Addressee != null ? Addressee.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(FilePartId left, FilePartId right)
        {
            // The static object.Equals handles null on either side before calling the virtual
            // Equals, so null == null is true and comparing with null never throws.
            return Equals(left, right);
        }

        public static bool operator !=(FilePartId left, FilePartId right)
        {
            return !Equals(left, right);
        }
    }
}
