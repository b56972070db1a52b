/*
 * Contract for objects that can render themselves as a single string.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public interface ICompositeComponent
    {
        string GetRepresentingString();
    }

}
