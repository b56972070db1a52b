/*
 * Folder categories numbered from one; zero, the default, is unnamed.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
	public enum FolderType
	{
        Forwards = 1,

        Incoming = 2,

        Outgoing = 3
	}
}
