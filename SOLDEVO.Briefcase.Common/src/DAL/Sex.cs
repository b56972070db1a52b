/*
 * Sex values; Female is zero, so it is the default.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public enum Sex
    {
        Female = 0,

        Male,

        Undefined
    }
}
