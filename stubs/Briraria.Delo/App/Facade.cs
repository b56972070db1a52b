// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// the application facade: opens a work context on the database of an alias for the calling thread.
using Briraria.Delo.Common;

namespace Briraria.Delo.App
{
    public static class Facade
    {
        /// <summary>Opens a work context for this thread on the alias's data (the file named by DeloWF.DataFile).</summary>
        public static void Open(string alias)
        {
            WorkContext.Push(new WorkContext(new Head(Store.ForAlias(alias))));
        }

        /// <summary>The user on whose behalf the current context works.</summary>
        public static void SetUserIsn(int isnUser)
        {
            WorkContext.Current.UserIsn = isnUser;
        }
    }
}
