/*
 * Builds a collision notice for a document that could not be processed and stores one copy for
 * each affected user. The designer runs two code steps in order:
 * CreateCollisionNotify_ExecuteCode, then RemoveMessage_ExecuteCode. The first step feeds values
 * from Collision into XSLT transforms to get a subject and a body. It then saves one HttpInfo
 * record per collision user, attaching the files found in the parent email directory, and writes a
 * warning log. The second step deletes that same directory, but only when EmailFileSourcePath is
 * non-empty. Both steps read the shared Collision and Settings dependency properties.
 */
using System;
using System.ComponentModel;
using System.IO;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Helpers;
using log4net;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using SOLDEVO.Briefcase.WF.Types;

namespace SOLDEVO.Briefcase.WF.Activities
{
    [Designer(typeof(System.Workflow.ComponentModel.Design.ActivityDesigner), typeof(System.ComponentModel.Design.IDesigner))]
    public partial class SendCollisionActivity: SequenceActivity
    {
        private static ILog logger = LogManager.GetLogger(typeof(SendCollisionActivity));
        
        #region Dependency properties

        /// <summary>
        /// Registered as dependency properties so the host workflow can bind Collision, Settings
        /// and HttpTransport instead of assigning them directly.
        /// </summary>
        public static readonly DependencyProperty CollisionProperty =
            DependencyProperty.Register("Collision", typeof(CollisionInfo), typeof(SendCollisionActivity));
        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register("Settings", typeof(EmailBaseSettings), typeof(SendCollisionActivity));
        public static readonly DependencyProperty HttpTransportProperty =
            DependencyProperty.Register("HttpTransport", typeof(bool), typeof(SendCollisionActivity));
        #endregion

        /// <summary>
        /// Событие запускаемое после обновления настроек из параметров базы данных (ПО Дело)
        /// используется для обновления настроек т.к. внутренние объекты создаются новыми
        /// </summary>
        [Category("Handlers")]
        public event EventHandler<EventArgs> OnRefreshConfigExecute;
        /// <summary>
        /// Reset to null at the start of CreateCollisionNotify_ExecuteCode.
        /// RemoveMessage_ExecuteCode deletes files only when this holds a non-empty value.
        /// </summary>
        public string EmailFileSourcePath;

        #region Public properties

        public CollisionInfo Collision
        {
            get
            {
                return ((CollisionInfo)(GetValue(CollisionProperty)));
            }
            set
            {
                SetValue(CollisionProperty, value);
            }
        }

        public EmailBaseSettings Settings
        {
            get
            {
                return ((EmailBaseSettings)(GetValue(SettingsProperty)));
            }
            set
            {
                SetValue(SettingsProperty, value);
            }
        }

        public bool HttpTransport
        {
            get
            {
                return (bool)GetValue(HttpTransportProperty);
            }
            set
            {
                SetValue(HttpTransportProperty, value);
            }
        }
        #endregion

        public SendCollisionActivity()
        {
            InitializeComponent();
        }

        /// <summary>
        /// сохранение в каталог коллизии - для входящих из http - запись html
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="text"></param>
        /// <param name="emailAttachmentsPath"></param>
        /// <param name="user"></param>
        private void SaveCollisionToDirectory(string subject, string text, string emailAttachmentsPath, User user)
        {
            // One GUID string serves as both Id and Key, so every saved record gets its own
            // identity, even when the same notice goes to several users.
            var id = Guid.NewGuid().ToString();
            // Both file lists start empty so the loop below can append to them; a missing
            // directory leaves them empty.
            var info = new HttpInfo()
            {
                Subject = subject,
                Body = text,
                Date = System.DateTime.Now,
                Id = id,
                Key = id,
                InfoType = InfoType.Collision,
                UserName = user.Name,
                UserAddress = user.Email,
                Files = new System.Collections.Generic.List<HttpFile>(),
                FilesFullNames = new System.Collections.Generic.List<string>()
            };
            // Directory.GetFiles without a pattern returns only top-level files, so subfolders are
            // not attached. Each file adds a name and size entry to Files and its full path to
            // FilesFullNames at the same position.
            if (Directory.Exists(emailAttachmentsPath))
                foreach (var fileName in Directory.GetFiles(emailAttachmentsPath))
                {
                    var f = new FileInfo(fileName);
                    info.Files.Add(new HttpFile()
                    {
                        Name = f.Name,
                        Size = (ulong)f.Length
                    });
                    info.FilesFullNames.Add(fileName);
                }
            // The same HttpInfo goes to the web directory for this user and then to the collision
            // store, in that order.
            HttpHelper.SaveToToWebDirectory(info, user, Settings);
            HttpHelper.SaveCollision(info);
        }

        /// <summary>
        /// Builds the notice text and saves it for all collision users. Any exception is logged and
        /// rethrown, which stops the sequence before RemoveMessage runs.
        /// </summary>
        private void CreateCollisionNotify_ExecuteCode(object sender, EventArgs e)
        {
            EmailFileSourcePath = null;
            try
            {
                // These are the XSLT parameters for the body. DocumentDateTime becomes an XML date
                // string in yyyy-MM-dd form, or null when it has no value.
                var parameters = new System.Collections.Generic.Dictionary<string, string>()
                {
                    {"CollisionType", this.Collision.CollisionType.ToString()},
                    {"ErrorText", this.Collision.ErrorText},
                    {"EventType", this.Collision.EventType.ToString()},
                    {"ChiefFio", this.Collision.ChiefFio},
                    {"WaitDeliveredPeriod", this.Collision.WaitDeliveredPeriod.ToString()},
                    {"DocumentNumber", this.Collision.DocumentNumber},
                    {"DocumentDateTime", this.Collision.DocumentDateTime.HasValue ? System.Xml.XmlConvert.ToString(this.Collision.DocumentDateTime.Value, "yyyy-MM-dd") : null},
                    {"DocumentGroup", this.Collision.DocumentGroup},
                };

                // Settings.UpdateDate is passed along with the XSLT directory.
                var xmlHelper = new XmlHelper(SettingsHelper.GetXsltDir(Settings), Settings.UpdateDate);

                // If RequestDir is empty or holds no Message.xml, the body transform gets an empty
                // string as input instead of the message XML.
                var text = xmlHelper.TransformContentToString(
                    string.IsNullOrEmpty(Collision.RequestDir) || !File.Exists(Path.Combine(Collision.RequestDir, "Message.xml"))
                    ? string.Empty : File.ReadAllText(Path.Combine(Collision.RequestDir, "Message.xml")), XsltHelper.Collision, parameters);
                // The subject comes from an empty input and only the collision type and chief
                // name.
                var subject = xmlHelper.TransformContentToString(string.Empty,
                                                                 XsltHelper.CollisionSubject,
                                                                              new System.Collections.Generic.Dictionary
                                                                                  <string, string>()
                {
                    {"CollisionType", this.Collision.CollisionType.ToString()},
                    {"ChiefFio", this.Collision.ChiefFio},
                });

                // ParentEmailPath may point to a file or to a directory. An existing file resolves
                // to its containing folder, for example a path ending in abc/Message.eml gives the
                // folder abc. Any other value is used unchanged.
                var collisionDir = File.Exists(Collision.ParentEmailPath) ?
                    Path.GetDirectoryName(Collision.ParentEmailPath) : Collision.ParentEmailPath;

                // Each user gets a separate record, and the directory is scanned again for every
                // user.
                foreach (var user in Collision.CollisionUsers)
                    SaveCollisionToDirectory(subject, text, collisionDir, user);
                SettingsHelper.WriteWarningLog(Settings, this, logger,
                    new System.Collections.Generic.Dictionary<string, object>()
                    {
                        {"Subject", subject},
                        {"CollisionType", this.Collision.CollisionType.ToString()},
                        {"ErrorText", this.Collision.ErrorText},
                        {"WorkflowInstanceId", WorkflowInstanceId}
                    });
            }
            catch (Exception ex)
            {
                // The error is written twice: to the class logger and through SettingsHelper with
                // the workflow instance id.
                logger.Error("Ошибка формирования сообщения-коллизии:\r\n{0}", ex);
                SettingsHelper.WriteErrorLog(Settings, this, logger,
#pragma warning disable 612,618
                    new System.Collections.Generic.Dictionary
#pragma warning restore 612,618
                        <string, object>
                        {
#pragma warning disable 612,618
                            {"WorkflowInstanceId", WorkflowInstanceId}
#pragma warning restore 612,618
                        }, "Ошибка формирования сообщения-коллизии:\r\n{0}", ex);
                // The new exception carries only ex.Message, with no inner exception, so the
                // original stack trace exists only in the logs above.
                throw new Exception(String.Format("Ошибка формирования сообщения-коллизии:\r\n{0}", ex.Message));
            }
        }

        private void RemoveMessage_ExecuteCode(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(EmailFileSourcePath))
            {
                // Resolves the directory the same way as in CreateCollisionNotify_ExecuteCode, so
                // the folder that supplied the attachments is the one deleted.
                var collisionDir = File.Exists(Collision.ParentEmailPath) ?
                    Path.GetDirectoryName(Collision.ParentEmailPath) : Collision.ParentEmailPath;
                Common.Utils.DeleteDirectory(collisionDir, true);
            }
        }

        /// <summary>
        /// Refreshes the SMTP and signing options of a SendEmailActivity that is resuming after an
        /// error.
        /// </summary>
        private void SendCollisionEmail_OnResumeAfterError(object sender, EventArgs e)
        {
            // The event is raised before Settings is read, so a handler that replaces Settings
            // affects the values copied below.
            if (OnRefreshConfigExecute != null)
            {
                OnRefreshConfigExecute(this, EventArgs.Empty);
            }
            // The cast throws InvalidCastException if the sender is not a SendEmailActivity.
            var act = (SendEmailActivity)sender;

            // Every connection, credential, signing, encryption and retry value is copied, so
            // nothing from the previous configuration remains on the activity.
            act.Host = Settings.SmtpServer.Host;
            act.Port = Settings.SmtpServer.Port;
            act.AuthMethod = Settings.SmtpServer.AuthMethod;
            act.UserName = Settings.SmtpServer.Login;
            act.Password = Settings.SmtpServer.Password;
            act.SendSigned = Settings.Sign;
            act.SendEncrypted = Settings.Encrypt;
            act.SendingAttemptsCount = Settings.SendingAttemptsCount; 
        }
    }
}
