/*
 * Shows a modal progress dialog and acts as the IProgress passed to the worker. StartModalProgress
 * stores the callback and blocks in ShowDialog. OnShown queues the callback on the thread pool,
 * and each IProgress method called from the worker is marshalled to the UI thread with a
 * synchronous Invoke. Complete stores the result and closes the form, which ends ShowDialog, so
 * callers read ProgressResult after StartModalProgress returns.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Setup.Wizard.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard.Types;

namespace SOLDEVO.Briefcase.Setup.Wizard.Dlg
{
	/// <summary>
	/// Модальное окно хода длительной операции: операция идет в отдельном потоке и сообщает о
	/// себе через IProgress; Complete закрывает окно и запоминает результат.
	/// </summary>
	public class ProgressForm : Form, IProgress
	{
		private readonly Label lblDescription;
		private readonly ProgressBar pbProgress;
		private readonly Button btnCancel;
		private WaitCallback _callback;
		/// <summary>
		/// Written on the UI thread and read by the worker through Canceled, hence volatile.
		/// </summary>
		private volatile bool _canceled;

		public ProgressForm()
		{
			lblDescription = new Label { Location = new Point(12, 12), Size = new Size(360, 40), Text = " " };
			pbProgress = new ProgressBar { Location = new Point(12, 58), Size = new Size(360, 23) };
			btnCancel = new Button { Location = new Point(297, 92), Size = new Size(75, 23), Text = "Отмена" };
			// Cancel only raises the flag; the operation stops only where the worker checks
			// Canceled.
			btnCancel.Click += (s, e) => { _canceled = true; btnCancel.Enabled = false; };
			Controls.AddRange(new Control[] { lblDescription, pbProgress, btnCancel });
			ClientSize = new Size(384, 127);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			// Failed is the default, so closing without Complete reports failure.
			ProgressResult = InstallResult.Failed;
		}

		public bool CancelEnabled
		{
			set { btnCancel.Enabled = value; }
		}

		/// <summary>
		/// Результат операции, переданный в Complete.
		/// </summary>
		public InstallResult ProgressResult { get; private set; }

		/// <summary>
		/// Запускает операцию в отдельном потоке и показывает окно до её завершения.
		/// </summary>
		public void StartModalProgress(WaitCallback callback)
		{
			_callback = callback;
			ShowDialog(Session.WizardParent);
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// Queued only once the form is shown, so its handle exists before the worker calls
			// Invoke.
			ThreadPool.QueueUserWorkItem(state =>
			{
				try
				{
					_callback(state);
				}
				catch (Exception ex)
				{
					// An exception that escapes the callback is shown and reported as Failed, so
					// the dialog still closes.
					ShowAdditionalMessage(Text, "Операция завершилась ошибкой", ex.Message);
					Complete(InstallResult.Failed);
				}
			});
		}

		public bool Canceled
		{
			get { return _canceled; }
		}

		public void SetProgressDescription(string desc)
		{
			if (InvokeRequired)
			{
				// Invoke is synchronous, so the worker waits until the label is updated.
				Invoke(new Action<string>(SetProgressDescription), desc);
				return;
			}
			lblDescription.Text = desc;
		}

		public void SetPosition(int pos)
		{
			if (InvokeRequired)
			{
				Invoke(new Action<int>(SetPosition), pos);
				return;
			}
			// Clamps to the bar's range: 150 with Maximum 100 shows 100 and never throws.
			pbProgress.Value = Math.Max(pbProgress.Minimum, Math.Min(pbProgress.Maximum, pos));
		}

		public DialogResult MessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			if (InvokeRequired)
				return (DialogResult)Invoke(new MessageBoxHandler(MessageBox), text, caption, buttons, icon);
			return System.Windows.Forms.MessageBox.Show(this, text, caption, buttons, icon);
		}

		public void ShowAdditionalMessage(string title, string text, string additionalText)
		{
			if (InvokeRequired)
			{
				Invoke(new ShowAdditionalMessageHandler(ShowAdditionalMessage), title, text, additionalText);
				return;
			}
			MessageBoxHelper.ShowAdditionalMessage(title, text, additionalText);
		}

		public void Complete(InstallResult cause)
		{
			if (InvokeRequired)
			{
				Invoke(new CompliteHandler(Complete), cause);
				return;
			}
			// The result is stored before Close, so it is already set when ShowDialog returns.
			ProgressResult = cause;
			Close();
		}
	}
}
