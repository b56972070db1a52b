/*
 * Two folder bases with Russian labels; the extra names are aliases of the same two values, so
 * Enum.Parse accepts them but ToString may return any alias.
 */
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    public enum FolderBase
    {
        [Description("Личные папки")]
        UserFolders = 1,
 
        [Description("Рубрикатор")]
        Rubricator = 2,

        // Имена, под которыми те же два значения читаются в 004
        DELO = UserFolders,
        Boss = UserFolders,
        Document = UserFolders,
        Incoming = UserFolders,
        Нумератор = UserFolders,
        Directories = Rubricator,
        Рубрикатор = Rubricator
    }
}
