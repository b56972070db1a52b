/*
 * Named DeloEntity that inherits LID-based equality and the UID_LID representing string unchanged.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class LinkType : DeloEntity
    {
        public virtual string Name
        {
            get;
            set;
        }
    }
}
