/*
 * Reads reference vocabularies through an Eapi.Head object, using only late-bound InvokeMember
 * calls so the same code runs against the registered COM server or the managed type from
 * GetHeadType. Each public method opens its own connection with credentials from Session, sets up
 * a criterion as the result set's Source, calls Fill, reads Count and Item(i), then calls Close.
 * Lookup and selection methods return dictionaries or pairs; on failure they log, show a message
 * and return an empty value. The SelectAll region builds linked model objects through private
 * EntityTo helpers that reuse parent instances already held in the caller's collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using SOLDEVO.Briefcase.Setup.Wizard.Helpers;
using SOLDEVO.Briefcase.Common;
using System.Linq;

namespace SOLDEVO.Briefcase.Setup.Helpers
{
    /// <summary>
    /// Has no fields, so nothing is cached between calls. Every public method creates, opens and
    /// closes a fresh Eapi.Head and rereads the Session values each time, so a change to the login,
    /// password, uppercase flag or ini path in Session takes effect on the very next call without
    /// any reset.
    /// </summary>
    internal static class DeloComHelper
    {
        /// <summary>
        /// Тип COM-объекта Eapi.Head; где COM недоступен (Mono), используется управляемый Eapi.Head.
        /// </summary>
        internal static Type GetHeadType()
        {
            try
            {
                // With this single-argument overload an unregistered ProgID yields null instead of
                // an exception, and the ?? then falls back to the managed type as well. Callers
                // reach the returned type's members only by name through InvokeMember, so both
                // types must expose the same member names and argument shapes for every method
                // below to work on either.
                return Type.GetTypeFromProgID("Eapi.Head") ?? typeof(Eapi.Head);
            }
            catch (NotImplementedException)
            {
                // Only NotImplementedException is caught here; any other exception from the ProgID
                // lookup leaves this method and lands in the calling method's own catch block.
                return typeof(Eapi.Head);
            }
        }

        /// <summary>
        /// Метод показывает справочник "Грифы доступа".
        /// </summary>
        /// <returns>Достигнутые грифы.</returns>
        public static Dictionary<int, string> GetAllSecuritys()
        {
            // The same dictionary object is handed to every WriteLog call in this method; only the
            // message text and its format arguments change from call to call.
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "GetAllSecuritys"},
                                  {"Text", ""},
                              };

            try
            {
                // Login and password come from Session rather than from parameters, so whatever
                // values are stored at call time are the ones sent to OpenWithParams.
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                // Only the exact string "1" switches on uppercasing; any other value, including an
                // empty one, leaves the password as entered. ToUpper without arguments follows the
                // current culture, so "Secret1" is sent as "SECRET1". Were the stored password
                // null, ToUpper would throw and the catch below would report it like any
                // connection error.
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                // The ini path is optional: the check below uses it only when it is non-empty and
                // names a file that exists at that moment.
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                // On a COM type Activator.CreateInstance creates the COM object; on the managed
                // fallback it runs the parameterless constructor. head stays the Type through
                // which every later call on head_obj is made.
                var head_obj = Activator.CreateInstance(head);

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Подключаемся");
                // A missing or empty path is skipped silently rather than raising an error, so
                // LoadSettings only ever receives the path of an existing file, and it always runs
                // before OpenWithParams.
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                // For the managed type, InvokeMember wraps an exception thrown inside the member
                // in a TargetInvocationException, so ex.Message shown in the catch may be that
                // wrapper's generic text rather than the inner error.
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                // Both the result set and the criterion come from head_obj after OpenWithParams,
                // so this order must stay. The criterion is requested with the argument
                // "Vocabulary", the same in every method of this class.
                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                // The criterion's runtime type is read with GetType so its properties can be set
                // by name; for a COM object that type is the generic COM wrapper and each name is
                // resolved through late binding at run time.
                var criterionType = criterion.GetType();
                // Vocabulary is "Security", Select is "All", Deleted is "NO" and Base is "Root".
                // These are plain strings passed through unchanged, so a misspelt value is
                // noticed, if at all, only by the head when the property is set or when Fill runs.
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[]{"Security"});
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "All" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });

                var resultSetType = resultSet.GetType();
                // The configured criterion becomes the result set's Source and Locked is set to
                // false; both happen before Fill, so the criterion must be complete by this point.
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Загружаем справочник");
                resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                // The cast unboxes Count, so it must come back as a boxed int; any other numeric
                // type throws InvalidCastException and goes to the catch block, giving an empty
                // dictionary.
                int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                // Logged before any item is read, so the log still shows the size when the loop
                // below later fails on one item.
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Всего грифов - {0}", cnt);

                Dictionary<int, string> dict = new Dictionary<int, string>();
                // Items are read by zero-based index from 0 to cnt-1 and keyed by ISN, with NAME
                // stored as a string or as null through the as cast. Dictionary.Add throws on a
                // repeated ISN, so one duplicate key turns the whole call into the error path with
                // an empty result.
                for (int i = 0; i < cnt; i++)
                {
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { i });
                    var itemType = item.GetType();
                    dict.Add((int)itemType.InvokeMember("ISN", BindingFlags.GetProperty, null, item, new object[] { }),
                       itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string);
                }
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                // Close runs only after every item has been copied into dict; the returned
                // dictionary holds only ints and strings, not result-set items.
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return dict;
            }
            catch (Exception ex)
            {
                // The whole exception object is passed to the log, while the message box below
                // receives only ex.Message.
                InstallHelper.WriteLog(SourceLevels.Error, LogDict, "При открытии справочника \"Грифы доступа\" возникла ошибка: {0}", ex);

                // The caption is read from Session's DialogCaption; the user sees a fixed headline
                // with ex.Message as the additional text.
                MessageBoxHelper.ShowAdditionalMessage(
                    Session.GetValue("DialogCaption"),
                    "При открытии справочника \"Грифы доступа\" возникла ошибка",
                    ex.Message);

                // A new empty dictionary is returned, so callers cannot tell a failed lookup from
                // a vocabulary that holds no entries.
                return new Dictionary<int, string>();
            }
        }

        /// <summary>
        /// Метод вызывает диалог выбора должностных лиц.
        /// </summary>
        /// <returns>Выбранные элементы.</returns>
        public static Dictionary<int, KeyValuePair<string, string>> SelectDepartments()
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "SelectDepartments"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                // Same connection sequence as GetAllSecuritys, but on the DEPARTMENT vocabulary
                // with Select set to "Many" instead of "All"; the count below is logged as the
                // number of selected entries.
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "DEPARTMENT" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "Many" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });

                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Вызывем диалог");
                // Fill runs once with no retry loop, unlike SelectDocgroup and
                // SelectRubricsFolder, so an empty result simply gives an empty dictionary.
                resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Количество выбранных - {0}", cnt);

                Dictionary<int, KeyValuePair<string, string>> dict = new Dictionary<int, KeyValuePair<string, string>>();
                for (int i = 0; i < cnt; i++)
                {
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { i });
                    var itemType = item.GetType();
                    // ISNODE is unboxed as bool, so a non-bool value throws and ends in the catch.
                    // Entries with ISNODE true are dropped: a result of three items of which one
                    // is a node yields a dictionary of two.
                    bool isnode = (bool)itemType.InvokeMember("ISNODE", BindingFlags.GetProperty, null, item, new object[] { });
                    if (!isnode)
                    {
                        int isn = (int)itemType.InvokeMember("ISN", BindingFlags.GetProperty, null, item, new object[] { });
                        string name = itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string;
                        string surname = itemType.InvokeMember("SURNAME", BindingFlags.GetProperty, null, item, new object[] { }) as string;
                        // Key holds NAME and Value holds SURNAME, either possibly null. A repeated
                        // ISN makes Add throw, and the whole method then returns an empty
                        // dictionary after showing the error.
                        dict.Add(isn, new KeyValuePair<string, string>(name, surname));
                    }
                }
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return dict;
            }
            catch (Exception ex)
            {
                InstallHelper.WriteLog(SourceLevels.Error, LogDict, "При получении списка должностных лиц возникла ошибка: {0}", ex);

                MessageBoxHelper.ShowAdditionalMessage(
                    Session.GetValue("DialogCaption"),
                    "При получении списка должностных лиц возникла ошибка",
                    ex.Message);

                return new Dictionary<int, KeyValuePair<string, string>>();
            }
        }

        /// <summary>
        /// Метод возвращает элемент справочника "Делопроизводство".
        /// </summary>
        /// <param name="id">Идетификатор.</param>
        /// <returns>Элемент справочника.</returns>
        public static KeyValuePair<string, string> GetDepartment(int id)
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "GetDepartment"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                // GetRow fetches one "Department" record directly by id, without a criterion or a
                // result set; the id is passed through unchanged.
                var item = head.InvokeMember("GetRow", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Department", id });

                // A missing record gives a pair of two empty strings, whereas the error path
                // returns the default pair whose Key and Value are null; a caller can use that
                // difference to tell "not found" from "failed".
                if (item == null)
                {
                    return new KeyValuePair<string, string>("", "");
                }

                var itemType = item.GetType();

                string name = itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string;
                string surname = itemType.InvokeMember("SURNAME", BindingFlags.GetProperty, null, item, new object[] { }) as string;

                // Only SURNAME is replaced by "" when it is not a string; NAME stays null in that
                // case. Key is NAME and Value is SURNAME, the same layout SelectDepartments uses
                // for its values.
                KeyValuePair<string, string> dict = new KeyValuePair<string, string>(name, surname ?? "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                // Close is called only after both strings have been copied out of item.
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return dict;
            }
            catch (Exception ex)
            {
                InstallHelper.WriteLog(SourceLevels.Error, LogDict, "При получении списка должностного лица возникла ошибка: {0}", ex);

                MessageBoxHelper.ShowAdditionalMessage(
                    Session.GetValue("DialogCaption"),
                    "При получении должностного лица возникла ошибка",
                    ex.Message);

                // The default KeyValuePair has null Key and null Value.
                return new KeyValuePair<string, string>();
            }
        }

        /// <summary>
        /// Метод вызывает диалог выбора типа ссылки.
        /// </summary>
        /// <returns>Коллекция выбранных элементов.</returns>
        public static Dictionary<int, string> SelectLinkTypes()
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "SelectDepartments"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                // LINK vocabulary with Select "Many"; apart from the vocabulary string this builds
                // the same ISN-to-NAME dictionary as GetAllSecuritys, with the same behaviour on a
                // repeated ISN or a non-int ISN.
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "LINK" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "Many" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });

                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Вызывем диалог");
                // A single Fill with no retry loop; an empty result yields an empty dictionary
                // rather than an error.
                resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Количество выбранных - {0}", cnt);

                Dictionary<int, string> dict = new Dictionary<int, string>();
                for (int i = 0; i < cnt; i++)
                {
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { i });
                    var itemType = item.GetType();
                    dict.Add((int)itemType.InvokeMember("ISN", BindingFlags.GetProperty, null, item, new object[] { }),
                        itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string);
               }
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return dict;
            }
            catch (Exception ex)
            {
                InstallHelper.WriteLog(SourceLevels.Error, LogDict, "При получении списка типов ссылок возникла ошибка: {0}", ex);

                MessageBoxHelper.ShowAdditionalMessage(
                    Session.GetValue("DialogCaption"),
                    "При получении списка должностных лиц возникла ошибка",
                    ex.Message);

                return new Dictionary<int, string>();
            }
        }

        /// <summary>
        /// Метод вызывает диалог выбора группы документов.
        /// </summary>
        /// <returns>Выбранный элемент.</returns>
        public static KeyValuePair<string, string> SelectDocgroup()
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "SelectDepartments"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                // DocGroup vocabulary with Select "One": only the first item of each Fill is
                // examined below, whatever Count reports.
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "DocGroup" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "One" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });

                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                // Starts as the default pair with null Key and Value, which is exactly what the
                // method returns if the loop ends on an empty result.
                KeyValuePair<string, string> dict = new KeyValuePair<string, string>();
                // Repeats Fill until the first item is acceptable or the result comes back empty;
                // each rejected choice shows a message and leads to another Fill. Trace: a node is
                // chosen, the node message appears and Fill runs again; then a leaf with RCKIND 1
                // gives the kind message and another Fill; then a leaf with RCKIND 3 ends the loop
                // with its DCODE and NAME.
                while (true)
                {
                    InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Вызывем диалог");
                    resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                    // Count is read and logged anew on every pass, so the log holds one line per
                    // Fill.
                    int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                    InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Количество выбранных - {0}", cnt);

                    // An empty result is the only exit besides an accepted item, so the loop keeps
                    // running for as long as the head returns rejected entries.
                    if (cnt == 0)
                    {
                        break;
                    }
                    
                    // Only index 0 is read; any further items in the result set are ignored.
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { 0 });
                    var itemType = item.GetType();
                    bool isnode = (bool)itemType.InvokeMember("ISNODE", BindingFlags.GetProperty, null, item, new object[] { });
                    if (isnode)
                    {
                        MessageBoxHelper.ShowInformation(Session.GetValue("DialogCaption"), "Вершина не может быть выбрана в качестве группы документов");
                    } else {
                        // RCKIND is unboxed as int, so a non-int value throws into the catch; only
                        // a value equal to 3 is accepted.
                        bool rckind = (int)itemType.InvokeMember("RCKIND", BindingFlags.GetProperty, null, item, new object[] { }) == 3;
                        if (rckind)
                        {
                            // Key is DCODE through a (string) cast, which throws
                            // InvalidCastException if DCODE is not a string, for example DBNull;
                            // Value is NAME or null. The break then leaves the loop carrying this
                            // pair.
                            dict = new KeyValuePair<string, string>(
                                (string)itemType.InvokeMember("DCODE", BindingFlags.GetProperty, null, item, new object[] { }),
                                itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string);
                            break;
                        }                    
                        // Reached for a leaf whose RCKIND is not 3; after the message the loop
                        // calls Fill again.
                        MessageBoxHelper.ShowInformation(Session.GetValue("DialogCaption"), "Выбранная группа должна иметь вид \"исходящие\"");
                    }
                }

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                // Close runs once after the loop, however many Fill passes were needed.
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return dict;
            }
            catch (Exception ex)
            {
                InstallHelper.WriteLog(SourceLevels.Error, LogDict, "При получении списка должностных лиц возникла ошибка: {0}", ex);

                MessageBoxHelper.ShowAdditionalMessage(
                    Session.GetValue("DialogCaption"),
                    "При получении списка должностных лиц возникла ошибка",
                    ex.Message);

                return new KeyValuePair<string, string>();
            }
        }

        /// <summary>
        /// Метод вызывает диалог выбора спика рубрик.
        /// </summary>
        /// <returns>Выбранные элементы.</returns>
        public static KeyValuePair<string, string> SelectRubricsFolder()
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "SelectRubricsFolder"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "Rubric" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "One" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });
                // ItemType "Node" is set on top of the usual filters, and the check below also
                // accepts only entries whose ISNODE is true.
                criterionType.InvokeMember("ItemType", BindingFlags.SetProperty, null, criterion, new object[] { "Node" });

                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                KeyValuePair<string, string> dict = new KeyValuePair<string, string>();
                while (true)
                {
                    InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Вызывем диалог");
                    resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                    int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                    InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Количество выбранных - {0}", cnt);

                    if (cnt == 0)
                    {
                        break;
                    }

                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { 0 });
                    var itemType = item.GetType();
                    bool isnode = (bool)itemType.InvokeMember("ISNODE", BindingFlags.GetProperty, null, item, new object[] { });
                    // The reverse of SelectDocgroup's rule: here only an entry with ISNODE true is
                    // accepted, and a leaf brings up the message followed by another Fill.
                    if (isnode)
                    {
                        // Same pair layout as SelectDocgroup: DCODE as Key through a (string)
                        // cast, NAME as Value; RCKIND is not read here.
                        dict = new KeyValuePair<string, string>(
                            (string)itemType.InvokeMember("DCODE", BindingFlags.GetProperty, null, item, new object[] { }),
                            itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string);
                        break;
                    }
                    MessageBoxHelper.ShowInformation(Session.GetValue("DialogCaption"), "Рубрика не может быть выбрана в качестве списка рубрик");
                }

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return dict;
            }
            catch (Exception ex)
            {
                InstallHelper.WriteLog(SourceLevels.Error, LogDict, "При получении списка должностных лиц возникла ошибка: {0}", ex);

                MessageBoxHelper.ShowAdditionalMessage(
                    Session.GetValue("DialogCaption"),
                    "При получении списка должностных лиц возникла ошибка",
                    ex.Message);

                return new KeyValuePair<string, string>();
            }
        }

        /// <summary>
        /// Метод показывает справочник "Группы документов".
        /// </summary>
        /// <returns>Группы документов.</returns>
        public static Dictionary<string, string> GetAllDocgroups()
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "GetAllSecuritys"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Подключаемся");
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                // DocGroup vocabulary with Select "All"; no ItemType is set here, unlike
                // GetAllRubricFolders.
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "DocGroup" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "All" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });

                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Загружаем справочник");
                resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Всего групп - {0}", cnt);

                // Keyed by DCODE through a (string) cast: a non-string DCODE throws
                // InvalidCastException, a null DCODE makes Add throw ArgumentNullException and a
                // repeated one throws ArgumentException; each ends in the catch with an empty
                // dictionary.
                Dictionary<string, string> dict = new Dictionary<string, string>();
                for (int i = 0; i < cnt; i++)
                {
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { i });
                    var itemType = item.GetType();
                    dict.Add((string)itemType.InvokeMember("DCODE", BindingFlags.GetProperty, null, item, new object[] { }),
                        itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string);
                }
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return dict;
            }
            catch (Exception ex)
            {
                InstallHelper.WriteLog(SourceLevels.Error, LogDict, "При открытии справочника \"Группы документов\" возникла ошибка: {0}", ex);

                MessageBoxHelper.ShowAdditionalMessage(
                    Session.GetValue("DialogCaption"),
                    "При открытии справочника \"Группы документов\" возникла ошибка",
                    ex.Message);

                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Метод показывает справочник "Списки рубрик".
        /// </summary>
        /// <returns>Списки рубрик.</returns>
        public static Dictionary<string, string> GetAllRubricFolders()
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "GetAllRubricFolders"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Подключаемся");
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                // Rubric vocabulary with ItemType "Node", the same criterion as
                // SelectRubricsFolder except that Select is "All".
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "Rubric" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "All" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });
                criterionType.InvokeMember("ItemType", BindingFlags.SetProperty, null, criterion, new object[] { "Node" });
                
                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Загружаем справочник");
                resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Всего групп рубрик - {0}", cnt);

                // Built like GetAllDocgroups, DCODE to NAME, with the same failures on a
                // non-string, null or repeated DCODE.
                Dictionary<string, string> dict = new Dictionary<string, string>();
                for (int i=0; i < cnt; i++)
                {
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { i });
                    var itemType = item.GetType();
                    dict.Add((string)itemType.InvokeMember("DCODE", BindingFlags.GetProperty, null, item, new object[] { }),
                        itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string);
                }
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return dict;
            }
            catch (Exception ex)
            {
                InstallHelper.WriteLog(SourceLevels.Error, LogDict, "При открытии справочника \"Группы документов\" возникла ошибка: {0}", ex);

                MessageBoxHelper.ShowAdditionalMessage(
                    Session.GetValue("DialogCaption"),
                    "При открытии справочника \"Группы документов\" возникла ошибка",
                    ex.Message);

                return new Dictionary<string, string>();
            }
        }

        #region SelectAll

        /// <summary>
        /// Метод преобразует запись из справочника "Должностные лица" в элемент класса <see cref="Department"/>.
        /// </summary>
        /// <param name="item">Запись из справочника "Должностные лица".</param>
        /// <returns>Элемент класса <see cref="Department"/>.</returns>
        private static Department EntityToDepartment(object item, Type itemType, ICollection<Department> departments)
        {
            // идентификатор записи
            object isn = itemType.InvokeMember("ISN", BindingFlags.GetProperty, null, item, new object[] { });

            // A DBNull ISN gives null; that lets the caller skip the record and also stops the
            // upward recursion when a PARENT has no ISN, leaving the child's Parent unset.
            if (isn is DBNull)
            {
                return null;
            }

            // NAME, SURNAME and POST are read with as string, so a non-string value such as DBNull
            // becomes null instead of throwing.
            string name = itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string;
            string surname = itemType.InvokeMember("SURNAME", BindingFlags.GetProperty, null, item, new object[] { }) as string;
            string post = itemType.InvokeMember("POST", BindingFlags.GetProperty, null, item, new object[] { }) as string;
            // ISNODE is unboxed directly as bool, so a null or non-bool value throws out of this
            // helper, and the calling SelectAll method then returns an empty list.
            bool isnode = (bool)itemType.InvokeMember("ISNODE", BindingFlags.GetProperty, null, item, new object[] { });
            // элемент родительской записи
            object parent = itemType.InvokeMember("PARENT", BindingFlags.GetProperty, null, item, new object[] { });

            // создание объекта записи из справочника
            Department department =
                new Department
                {
                    Id = (int)isn,
                    Name = name,
                    Surname = surname,
                    IsNode = isnode,
                    Post = post
                };

            // выполняется если у текущей записи родительский объект
            // отличается от null
            if (parent != null)
            {
                // PARENT is read through the same itemType as the child, so the parent object must
                // expose the same members. The recursion climbs to the root, building a fresh
                // Department for every ancestor on each call.
                Department dParent = EntityToDepartment(parent, itemType, departments);
                if (dParent != null)
                {
                    // Looks for an instance with the parent's Id in the shared collection so that
                    // siblings end up pointing at one Department object; the freshly built dParent
                    // is kept only when no such instance exists yet.
                    var department1 = departments.FirstOrDefault(d => d.Id == dParent.Id);
                    if (department1 == null)
                    {
                        // Only ancestors are added here; the record itself is returned for the
                        // caller to add. Trace with A (ISN 1, no parent), B (2, parent A) and C
                        // (3, parent B), C read first: the recursion adds A, then B with Parent A,
                        // and C gets Parent B; the caller then adds C, giving A, B, C. When A and
                        // B come up later their Ids exist and they are skipped.
                        departments.Add(dParent);

                        department.Parent = dParent;
                    }
                    else
                    {
                        // An existing instance is reused, so the ancestor chain freshly built by
                        // this call is discarded.
                        department.Parent = department1;
                    }
                }
            }

            return department;
        }

        /// <summary>
        /// Метод загружает объекты "Должностные лица".
        /// </summary>
        /// <returns>Коллекция объектов.</returns>
        public static ICollection<Department> SelectAllDepartments()
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "SelectDepartments"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                // DEPARTMENT vocabulary with Select "All". No ISNODE filter is applied below, so
                // nodes and leaves alike become Department objects.
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "DEPARTMENT" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "All" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });

                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Вызывем диалог");
                resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Количество выбранных - {0}", cnt);

                // This list is passed into EntityToDepartment, which may append ancestors to it
                // while the loop is still running, ahead of the record that referenced them.
                List<Department> departments = new List<Department>();
                for (int i = 0; i < cnt; i++)
                {
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { i });
                    var itemType = item.GetType();
                    // The item and its type are passed together; the same type is then reused for
                    // every PARENT on the way up.
                    var department = EntityToDepartment(item, itemType, departments);
                    // EntityToDepartment may return null for a record whose ISN is DBNull. Such a
                    // record is skipped.
                    if (department != null && departments.All(d => d.Id != department.Id))
                    {
                        // The Id check skips a record added earlier, either in its own turn or as
                        // an ancestor of an earlier record, so each Id appears once. Every
                        // Department whose Parent is set has that parent earlier in the list, as
                        // the same instance.
                        departments.Add(department);
                    }
                }
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return departments;
            }
            catch (Exception)
            {
                // Any failure, from opening the connection to converting a single record, yields
                // an empty list with nothing logged and no message shown.
                return new List<Department>();
            }
        }

        /// <summary>
        /// Метод преобразует запись из справочника "Группы документов" в элемент класса <see cref="DocumentGroup"/>.
        /// </summary>
        /// <param name="item">Запись из справочника "Группы документов".</param>
        /// <returns>Элемент класса <see cref="DocumentGroup"/>.</returns>
        private static DocumentGroup EntityToDocGroup(object item, Type itemType, ICollection<DocumentGroup> groups)
        {
            // идентификатор записи
            object isn = itemType.InvokeMember("DCODE", BindingFlags.GetProperty, null, item, new object[] { });

            // DCODE, not ISN, is the identity for groups; a DBNull DCODE returns null, which also
            // ends the parent recursion.
            if (isn is DBNull)
            {
                return null;
            }

            string name = itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string;
            // RCKIND is unboxed as int and ISNODE as bool; either throws if the value has another
            // type, and that exception ends SelectAllDocGroups with an empty list.
            int type = (int)itemType.InvokeMember("RCKIND", BindingFlags.GetProperty, null, item, new object[] { });
            bool isnode = (bool)itemType.InvokeMember("ISNODE", BindingFlags.GetProperty, null, item, new object[] { });
            // элемент родительской записи
            object parent = itemType.InvokeMember("PARENT", BindingFlags.GetProperty, null, item, new object[] { });

            // создание объекта записи из справочника
            DocumentGroup group =
                new DocumentGroup
                {
                    Id = isn as string,
                    Name = name,
                    Type = type,
                    IsNode = isnode
                };

            // выполняется если у текущей записи родительский объект
            // отличается от null
            if (parent != null)
            {
                // Same recursive parent handling as EntityToDepartment, matched here by the string
                // Id.
                DocumentGroup dParent = EntityToDocGroup(parent, itemType, groups);
                if (dParent != null)
                {
                    // Id comes from DCODE with as string, so a non-string DCODE gives a null Id;
                    // == on strings compares by value, so two groups match when their DCODE texts
                    // are equal.
                    var group1 = groups.FirstOrDefault(d => d.Id == dParent.Id);
                    if (group1 == null)
                    {
                        // As with departments, only ancestors are added here and the group itself
                        // is left to SelectAllDocGroups.
                        groups.Add(dParent);

                        group.Parent = dParent;
                    }
                    else
                    {
                        group.Parent = group1;
                    }
                }
            }

            return group;
        }

        /// <summary>
        /// Метод загружает объекты "Группы документов".
        /// </summary>
        /// <returns>Коллекция объектов.</returns>
        public static ICollection<DocumentGroup> SelectAllDocGroups()
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "SelectDepartments"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                // Select is "All" and no ItemType is set; EntityToDocGroup copies each record's
                // RCKIND into Type and ISNODE into IsNode.
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "DOCGROUP" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "All" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });

                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Вызывем диалог");
                resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Количество выбранных - {0}", cnt);

                List<DocumentGroup> groups = new List<DocumentGroup>();
                for (int i = 0; i < cnt; i++)
                {
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { i });
                    var itemType = item.GetType();
                    var group = EntityToDocGroup(item, itemType, groups);
                    // Deduplicates by the string Id; a record already added as an earlier group's
                    // ancestor is skipped when its own turn comes.
                    if (group != null && groups.All(d => d.Id != group.Id))
                    {
                        groups.Add(group);
                    }
                }
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return groups;
            }
            catch (Exception)
            {
                // Failures give an empty list with nothing logged.
                return new List<DocumentGroup>();
            }
        }

        /// <summary>
        /// Метод преобразует запись из справочника "Рубрики" в элемент класса <see cref="Rubric"/>.
        /// </summary>
        /// <param name="item">Запись из справочника "Рубрики".</param>
        /// <returns>Элемент класса <see cref="Rubric"/>.</returns>
        private static Rubric EntityToRubric(object item, Type itemType, ICollection<Rubric> rubrics)
        {
            // идентификатор записи
            object isn = itemType.InvokeMember("DCODE", BindingFlags.GetProperty, null, item, new object[] { });

            // As in EntityToDocGroup, identity is DCODE, and a DBNull value returns null and stops
            // the climb through PARENT.
            if (isn is DBNull)
            {
                return null;
            }

            string name = itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string;
            // Only NAME and ISNODE are copied besides the Id; ISNODE is unboxed as bool and throws
            // on any other type.
            bool isnode = (bool)itemType.InvokeMember("ISNODE", BindingFlags.GetProperty, null, item, new object[] { });
            // элемент родительской записи
            object parent = itemType.InvokeMember("PARENT", BindingFlags.GetProperty, null, item, new object[] { });

            // создание объекта записи из справочника
            Rubric rubric =
                new Rubric
                {
                    Id = isn as string,
                    Name = name,
                    IsNode = isnode
                };

            // выполняется если у текущей записи родительский объект
            // отличается от null
            if (parent != null)
            {
                // Parents are resolved recursively and shared through the rubrics list exactly as
                // for departments and groups.
                Rubric dParent = EntityToRubric(parent, itemType, rubrics);
                if (dParent != null)
                {
                    Rubric rubric1 = rubrics.FirstOrDefault(d => d.Id == dParent.Id);
                    if (rubric1 == null)
                    {
                        rubrics.Add(dParent);

                        rubric.Parent = dParent;
                    }
                    else
                    {
                        rubric.Parent = rubric1;
                    }
                }
            }

            return rubric;
        }

        /// <summary>
        /// Метод загружает объекты "Рубрики".
        /// </summary>
        /// <returns>Коллекция объектов.</returns>
        public static ICollection<Rubric> SelectAllRubrics()
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "SelectDepartments"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                // RUBRIC vocabulary with Select "All" and, unlike SelectRubricsFolder and
                // GetAllRubricFolders, no ItemType "Node" filter.
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "RUBRIC" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "All" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });

                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Вызывем диалог");
                resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Количество выбранных - {0}", cnt);

                List<Rubric> rubrics = new List<Rubric>();
                for (int i = 0; i < cnt; i++)
                {
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { i });
                    var itemType = item.GetType();
                    var rubric = EntityToRubric(item, itemType, rubrics);
                    // Same Id-based deduplication as SelectAllDocGroups; ancestors already added
                    // by EntityToRubric are skipped when their own record comes up.
                    if (rubric != null && rubrics.All(d => d.Id != rubric.Id))
                    {
                        rubrics.Add(rubric);
                    }
                }
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return rubrics;
            }
            catch (Exception)
            {
                // Empty list on failure, without logging.
                return new List<Rubric>();
            }
        }

        /// <summary>
        /// Метод преобразует запись из справочника "Пользователи" в элемент класса <see cref="User"/>.
        /// </summary>
        /// <param name="item">Запись из справочника "Пользователи".</param>
        /// <returns>Элемент класса <see cref="User"/>.</returns>
        private static User EntityToUser(object item, Type itemType, ICollection<Department> departments)
        {
            #region Get Attributes Values

            // ISN
            var isn = itemType.InvokeMember("ISN", BindingFlags.GetProperty, null, item, new object[] { });

            // A DBNull ISN returns null and SelectAllUsers skips the user.
            if (isn is DBNull)
            {
                return null;
            }
            // NAME
            var fullName = itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string;

            // DEPDL
            var depdl = itemType.InvokeMember("DEPDL", BindingFlags.GetProperty, null, item, new object[] { });

            // A user without DEPDL, whether null or DBNull, is dropped entirely rather than
            // returned without a department.
            if (depdl == null || depdl is DBNull)
            {
                return null;
            }

            #endregion

            // Converting DEPDL may append its ancestors to departments, the collection the caller
            // passed in.
            Department dpt = EntityToDepartment(depdl, depdl.GetType(), departments);
            if (dpt != null)
            {
                // The department itself is added if new; otherwise the stored instance replaces
                // the fresh one, so users of one department share a single Department object.
                // Trace: with a stored Id 5 and a DEPDL whose ISN is 5, dpt becomes that stored
                // instance.
                if (departments.All(d => d.Id != dpt.Id))
                {
                    departments.Add(dpt);
                }
                else
                {
                    dpt = departments.FirstOrDefault(d => d.Id == dpt.Id);
                }
            }
        
            // Id and Surname come from the department, UserId from the user's ISN and Name from
            // NAME. When dpt is null because DEPDL had a DBNull ISN, Id is 0, Surname is "" and
            // Department is null.
            var user = new User
            {
                Id = dpt == null ? 0 : dpt.Id,
                UserId = (int)isn,
                Name = fullName,
                Department = dpt,
                Surname = dpt == null ? "" : dpt.Surname
            };

            return user;
        }

        /// <summary>
        /// Метод загружает объекты "Пользователи".
        /// </summary>
        /// <returns>Коллекция объектов.</returns>
        public static ICollection<User> SelectAllUsers(ICollection<Department> departments)
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "SelectDepartments"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                // USER vocabulary with Select "All", Deleted "NO" and Base "Root", the same
                // filters as the other loaders except SelectAllVisaKinds.
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "USER" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "All" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });
                criterionType.InvokeMember("Base", BindingFlags.SetProperty, null, criterion, new object[] { "Root" });

                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Вызывем диалог");
                resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Количество выбранных - {0}", cnt);

                // departments is the caller's collection and is changed in place: departments
                // found through DEPDL are appended. Passing the list from SelectAllDepartments
                // makes users point at those same instances. If departments is null, converting a
                // user whose DEPDL has an ISN makes a LINQ call throw ArgumentNullException and
                // the method returns an empty list.
                List<User> users = new List<User>();
                for (int i = 0; i < cnt; i++)
                {
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { i });
                    var itemType = item.GetType();
                    var user = EntityToUser(item, itemType, departments);
                    // Deduplicated by UserId rather than Id, since Id is the department's and
                    // several users can share it.
                    if (user != null && users.All(u => u.UserId != user.UserId))
                    {
                        users.Add(user);
                    }
                }
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return users;
            }
            catch (Exception)
            {
                // Empty list on failure, without logging; departments may already hold entries
                // appended before the failure.
                return new List<User>();
            }
        }

        /// <summary>
        /// Метод преобразует запись из справочника "Виды виз" в элемент класса <see cref="VisaKind"/>.
        /// </summary>
        /// <param name="item">Запись из справочника "Виды виз".</param>
        /// <returns>Элемент класса <see cref="VisaKind"/>.</returns>
        private static VisaKind EntityToVisaKind(object item, Type itemType)
        {
            object isn = itemType.InvokeMember("ISN", BindingFlags.GetProperty, null, item, new object[] { });
            
            // A new log dictionary is built on every call, so one per record read.
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "SelectAllVisaKinds"},
                                  {"Text", ""},
                              };
            // Logged before the DBNull check, so records that are then skipped still leave a log
            // entry.
            InstallHelper.WriteLog(SourceLevels.Information, LogDict, "isn: " + isn);

            if (isn is DBNull)
            {
                return null;
            }

            string name = itemType.InvokeMember("NAME", BindingFlags.GetProperty, null, item, new object[] { }) as string;
            
            // Id is the ToString form of ISN whatever its boxed type, so an ISN of 42 becomes
            // "42"; no parent or node information is read for visa kinds.
            VisaKind vType =
                new VisaKind
                {
                    Id = isn.ToString(),
                    Name = name
                };

            return vType;
        }

        /// <summary>
        /// Метод загружает объекты "Виды виз".
        /// </summary>
        /// <returns>Коллекция объектов.</returns>
        public static ICollection<VisaKind> SelectAllVisaKinds()
        {
            var LogDict = new Dictionary<string, object>
                              {
                                  {"Sender", "InstallHelper"},
                                  {"Proc", "SelectAllVisaKinds"},
                                  {"Text", ""},
                              };

            try
            {
                string login = Session.GetValue("DeloNotificationLogin");
                string password = Session.GetValue("DeloNotificationPassword");
                if (Session.GetValue("DeloPasswordUpper") == "1")
                {
                    password = password.ToUpper();
                }
                string iniFile = Session.GetValue("DeloIniFile", "");

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Создаем Eapi.Head");
                var head = GetHeadType();
                var head_obj = Activator.CreateInstance(head);
                if (!String.IsNullOrEmpty(iniFile) && File.Exists(iniFile))
                {
                    head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, head_obj, new object[] { iniFile });
                }
                head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, head_obj, new object[] { login, password });

                var resultSet = head.InvokeMember("GetResultSet", BindingFlags.InvokeMethod, null, head_obj, new object[] { });
                var criterion = head.InvokeMember("GetCriterion", BindingFlags.InvokeMethod, null, head_obj, new object[] { "Vocabulary" });
                var criterionType = criterion.GetType();
                // Only Vocabulary, Select and Deleted are set; Base is not assigned here, unlike
                // every other method of this class that uses a criterion.
                criterionType.InvokeMember("Vocabulary", BindingFlags.SetProperty, null, criterion, new object[] { "VisaKind" });
                criterionType.InvokeMember("Select", BindingFlags.SetProperty, null, criterion, new object[] { "All" });
                criterionType.InvokeMember("Deleted", BindingFlags.SetProperty, null, criterion, new object[] { "NO" });

                var resultSetType = resultSet.GetType();
                resultSetType.InvokeMember("Source", BindingFlags.SetProperty, null, resultSet, new object[] { criterion });
                resultSetType.InvokeMember("Locked", BindingFlags.SetProperty, null, resultSet, new object[] { false });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Вызывем диалог");
                resultSetType.InvokeMember("Fill", BindingFlags.InvokeMethod, null, resultSet, new object[] { });
                int cnt = (int)resultSetType.InvokeMember("Count", BindingFlags.GetProperty, null, resultSet, new object[] { });

                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Количество выбранных - {0}", cnt);

                List<VisaKind> visaKinds = new List<VisaKind>();
                for (int i = 0; i < cnt; i++)
                {
                    var item = resultSetType.InvokeMember("Item", BindingFlags.GetProperty, null, resultSet, new object[] { i });
                    var itemType = item.GetType();
                    var vType = EntityToVisaKind(item, itemType);
                    // EntityToVisaKind returns null when ISN is DBNull, and such a record is
                    // skipped. Unlike the other SelectAll methods, this one rethrows, so the
                    // caller gets any other exception.
                    if (vType == null)
                    {
                        continue;
                    }
                    InstallHelper.WriteLog(SourceLevels.Information, LogDict, "VType.Id: " + vType.Id);
                    // Deduplicates by the string Id; each kept item is logged just above.
                    if (visaKinds.All(d => d.Id != vType.Id))
                    {
                        visaKinds.Add(vType);
                    }
                }
                InstallHelper.WriteLog(SourceLevels.Information, LogDict, "Закрываем соединение");
                head.InvokeMember("Close", BindingFlags.InvokeMethod, null, head_obj, new object[] { });

                return visaKinds;
            }
            catch (Exception)
            {
                // The bare throw keeps the original stack trace; nothing is logged or shown here
                // before the exception leaves the method.
                throw;
            }
        }
        #endregion
    }
}
