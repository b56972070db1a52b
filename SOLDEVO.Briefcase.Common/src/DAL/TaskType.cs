/*
 * Task kinds, resolution or point, numbered from one; zero is unnamed.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
	public enum TaskType
	{
        Resolution = 1,

        Point = 2
	}
}
