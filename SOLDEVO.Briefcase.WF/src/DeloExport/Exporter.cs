/*
 * Builds one export package for a user event. It picks the chief's folder list by folder base,
 * creates an ExportBuilder targeting "Message.xml" and marks the first user of the event's
 * department as accessible. It then exports each referenced card, records the exported cards in
 * the database, runs optional compiled additional code against the passport and writes file
 * contents to exportDir. Database and additional-code failures are logged and swallowed.
 */
using System;
using System.Collections.Generic;
using Briraria.Delo96.Api.Entities;
using NHibernate;

using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Types.Events;

using System.CodeDom.Compiler;
using System.Linq;
using SOLDEVO.Briefcase.WF.Helpers;
using Briraria.Delo.WF;
using Briraria.Delo.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    public class Exporter
    {
        public static ExportBuilder Export(IDeloApi iDeloApi, List<EntityBaseRef> objToExport, string exportDir, string cacheDir, UserEvent userEvent, Chief chief,
                                           CompilerResults cr, IList<UserFolder> mainDocumentFolders, EventType eventType, string storageId, Dictionaries dictionaries, ExportSettings settings,
                                           List<RegisteredUser>  registeredUsers,  ISession session)
        {
            #region Выбор формata папок перед отправкой пакета
            // Stays null when the chief doesn't use folders or the folder base is neither
            // Нумератор nor Рубрикатор. The builder then receives null.
            List<UserFolder> folders = null;
            if (chief.UseFolders && chief.FolderBase == FolderBase.Нумератор)
            {
                folders = DeloApiHelper.GetUserFolders(iDeloApi, chief).Select(ufolderEntity => DeloApiHelper.ToUserFolder(ufolderEntity)).ToList();
            }
            else
            if (chief.UseFolders && chief.FolderBase == FolderBase.Рубрикатор)
            {
                // Null rubric entries are dropped before conversion. This converter also takes the
                // chief.
                folders = DeloApiHelper.GetUserRubrics(iDeloApi, chief).Where(u => u != null).Select(ufolderEntity => DeloApiHelper.ToUserFolder(ufolderEntity, chief)).ToList();
            }
            #endregion

            var exportBuilder = new ExportBuilder(iDeloApi, "Message.xml", chief, userEvent, eventType, storageId, dictionaries, folders, settings, registeredUsers);

            #region Определения домашней папки, если это входящий результат.

            if (userEvent.UserDepartment != null)
            {
                var users = DeloApiHelper.GetUsers(iDeloApi, userEvent.UserDepartment);
                // An empty user list leaves AccessibleToWho unset.
                if (users.Count > 0)
                    exportBuilder.AccessibleToWho = users.First();
            }

            #endregion

            // The index matters because i == 0 flags the first object as the main document, so the
            // caller's ordering decides which card is main.
            for (var i = 0; i < objToExport.Count; i++ )
            {
                var itemToExport = objToExport[i];

                // Any other reference type throws here, leaving the method before SaveToDatabase
                // and file export run for the cards already built.
                if (itemToExport is DOC_RC_Ref)
                    exportBuilder.Export((DOC_RC_Entity)iDeloApi.Load(itemToExport), i == 0, mainDocumentFolders, userEvent.EntityIsn, userEvent.SubEntityIsn, eventType);
                else if (itemToExport is PRJ_RC_Ref)
                    exportBuilder.Export((PRJ_RC_Entity)iDeloApi.Load(itemToExport), i == 0, mainDocumentFolders, userEvent.EntityIsn, userEvent.SubEntityIsn, eventType, userEvent.Finished);
                else
                    throw AppTrace.Err("Метод Exporter.Execute не поддерживает выгрузку объектов типа '{0}'.", itemToExport.GetType().FullName);
            }

            // Сохраняем в базе, какие карточки были выгружены
            try
            {
                // A failure here is only logged, and export of files still proceeds.
                exportBuilder.SaveToDatabase();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }

            // Если указаны исходные файлы доп-кода - выполнить
            if (cr != null)
            {
                try
                {
                    Logger.Debug(@"ISN: " + userEvent.EntityIsn + "; Running additional code");
                    Logger.Debug(@"Due: " + chief.Department.Due);
                    // Runs the compiled code in cr against the passport data. An exception is
                    // logged and the package is still written.
                    exportBuilder.Passport.UpdateData(cr, chief);
                    Logger.Debug(@"ISN: " + userEvent.EntityIsn + "; Successful code invokation");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }

            // Выгружаем содержимое файлов в указанную папку
            exportBuilder.ExportFileContents(exportDir, cacheDir, chief.Email == "delo_user@company.example");
            // The builder is returned only after file contents were written, with the chief's
            // Email deciding the last flag passed to ExportFileContents.
            return exportBuilder;
        }

        #region Private fields

        /// <summary>
        /// Single static logger shared by all calls.
        /// </summary>
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(Exporter));

        #endregion
    }
}
