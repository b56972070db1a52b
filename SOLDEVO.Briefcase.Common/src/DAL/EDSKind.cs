/*
 * EDS kinds starting at Undefined, which is also the default zero.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public enum EDSKind
    {
        Undefined,

        Author,

        Approve,

        Confirm,

        Identity,

        Acquaint
    }
}
