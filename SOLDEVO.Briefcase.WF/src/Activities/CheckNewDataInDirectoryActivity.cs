using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using Chilkat;
using SOLDEVO.Briefcase.Common;
using log4net;
using System.IO;

namespace SOLDEVO.Briefcase.WF.Activities
{
	public class CheckNewDataInDirectoryActivity : SequenceActivity
	{
		#region Fields (1) 

        private static readonly ILog Logger = LogManager.GetLogger(typeof(CheckNewDataInDirectoryActivity));

		#endregion Fields 
        private CodeActivity GetData;

		#region Dependency Properties (3) 

		public static readonly DependencyProperty StoredFilesPathProperty = DependencyProperty.Register("StoredFilesPath", typeof(string), typeof(CheckNewDataInDirectoryActivity));

		public static readonly DependencyProperty StoragePathProperty = DependencyProperty.Register("StoragePath", typeof(string), typeof(CheckNewDataInDirectoryActivity));

		public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings", typeof(EmailNotificationSinkSettings), typeof(CheckNewDataInDirectoryActivity));

		public string StoredFilesPath
		{
			get
			{
				return (string)GetValue(StoredFilesPathProperty);
			}
			set
			{
				SetValue(StoredFilesPathProperty, value);
			}
		}

		public string StoragePath
		{
			get
			{
				return (string)GetValue(StoragePathProperty);
			}
			set
			{
				SetValue(StoragePathProperty, value);
			}
		}

		public EmailNotificationSinkSettings Settings
		{
			get
			{
				return (EmailNotificationSinkSettings)GetValue(SettingsProperty);
			}
			set
			{
				SetValue(SettingsProperty, value);
			}
		}

		#endregion Dependency Properties 

		#region Constructors (1) 

		public CheckNewDataInDirectoryActivity()
		{
			InitializeComponent();
		}

		#endregion Constructors 

		#region Methods (2) 

        private void GetData_ExecuteCode(object sender, EventArgs e)
        {
            Logger.Debug("Looking for incoming files");
            var fileNames = Directory.GetFiles(StoragePath, "Email.qry", SearchOption.AllDirectories).ToList();
            fileNames.AddRange(Directory.GetFiles(StoragePath, "Message.zip", SearchOption.AllDirectories).ToList());
            bool res = false;
            foreach (var fInfo in fileNames.Select(file => new FileInfo(file)).Where(fInfo => !File.Exists(fInfo.FullName + ".started")))
            {
                try
                {
                    string filesPath = fInfo.DirectoryName;
                    Logger.Debug("Found incoming file " + filesPath);
                    DirectoryInfo d = new DirectoryInfo(filesPath);
                    StoredFilesPath = Path.Combine(SettingsHelper.GetTmpDir(Settings), d.Parent.Name);
                    if (!Directory.Exists(StoredFilesPath))
                    {
                        Logger.Debug("Creating directory " + StoredFilesPath);
                        Directory.CreateDirectory(StoredFilesPath);
                    }
                    StoredFilesPath = Path.Combine(StoredFilesPath, d.Name);
                    Logger.Debug("Moving files to " + StoredFilesPath);
                    if (Directory.Exists(StoredFilesPath))
                    {
                        Directory.Delete(StoredFilesPath, true);
                    }
                    Directory.Move(filesPath, StoredFilesPath);
                    Logger.Debug("Directrory exists: " + Directory.Exists(StoredFilesPath));
                    res = true;

                    var zipFileName = Path.Combine(StoredFilesPath, "Message.zip");
                    if (File.Exists(zipFileName))
                    {
                        using (var z = new Zip())
                        {
                            if (!z.UnlockComponent("YOUR_ZIP_UNLOCK_CODE"))
                            {
                                Logger.Debug("ZIP's error: " + z.LastErrorText);
                                throw new Exception(z.LastErrorText);
                            }
                            z.OemCodePage = 65001;
                            z.OpenZip(zipFileName);
                            z.Unzip(StoredFilesPath);
                            z.CloseZip();
                        }
                        File.Delete(zipFileName);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    throw;
                }
            }
            if(!res)
			{
			    StoredFilesPath = null;
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCode("", "")]
		private void InitializeComponent()
		{
			this.CanModifyActivities = true;
			this.GetData = new System.Workflow.Activities.CodeActivity();
			// 
			// GetData
			// 
			this.GetData.Name = "GetData";
			this.GetData.ExecuteCode += new System.EventHandler(this.GetData_ExecuteCode);
			// 
			// CheckNewDataInDirectoryActivity
			// 
			this.Activities.Add(this.GetData);
			this.Name = "CheckNewDataInDirectoryActivity";
			this.CanModifyActivities = false;

		}

		#endregion Methods 

	}
}
