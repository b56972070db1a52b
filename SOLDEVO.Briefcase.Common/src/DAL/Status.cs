/*
 * Document workflow statuses numbered one to nine; the default zero matches no named status.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public enum Status
    {
        Created = 1,

        AtSight = 2,

        Initialed = 3,

        AtSignature = 4,

        Signed = 5,

        NotSigned = 6,

        AtRegistration1 = 7,

        AtRegistration2 = 8,

        Registered = 9
    }
}
