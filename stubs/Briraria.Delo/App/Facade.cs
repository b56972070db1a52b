// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// the application facade.
namespace Briraria.Delo.App
{
    public static class Facade
    {
    }
}
