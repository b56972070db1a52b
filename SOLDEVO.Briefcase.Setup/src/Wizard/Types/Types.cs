using System.Windows.Forms;

namespace SOLDEVO.Briefcase.Setup.Wizard.Types
{
    /// <summary>
    /// ProgressHandler
    /// </summary>
    /// <param name="sender">sender</param>
    /// <param name="e">ProgressArgs</param>
    public delegate void ProgressHandler(object sender, ProgressArgs e);

    /// <summary>
    /// IProgress
    /// </summary>
    public interface IProgress
    {
        /// <summary>
        /// Отменена ли установка.
        /// </summary>
        bool Canceled { get; }
        
        /// <summary>
        /// Сообщить текущую задачу установки
        /// </summary>
        /// <param name="desc">desc</param>
        void SetProgressDescription(string desc);

        /// <summary>
        /// Сообщить текущее состояние установки (в процентах)
        /// </summary>
        /// <param name="pos">position</param>
        void SetPosition(int pos);

        /// <summary>
        /// Показать предупреждение
        /// </summary>
        /// <param name="text">text</param>
        /// <param name="caption">text</param>
        /// <param name="buttons">buttons</param>
        /// <param name="icon">icon</param>
        /// <returns>return</returns>
        DialogResult MessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);

        /// <summary>
        /// Shows a message made of a title, main text and additional text, with the same parameters
        /// as ShowAdditionalMessageHandler.
        /// </summary>
        void ShowAdditionalMessage(string title, string text, string additionalText);

        /// <summary>
        /// Сообщить о завершении установки
        /// </summary>
        /// <param name="cause">результат установки</param>
        void Complete(InstallResult cause);
    }

    /// <summary>
    /// MessageBoxHandler
    /// </summary>
    /// <param name="text">text</param>
    /// <param name="caption">text</param>
    /// <param name="buttons">buttons</param>
    /// <param name="icon">icon</param>
    /// <returns>return</returns>
    public delegate DialogResult MessageBoxHandler(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);

    /// <summary>
    /// StringEventHandler
    /// </summary>
    /// <param name="sender">sender</param>
    /// <param name="e">StringEventArgs</param>
    public delegate void StringEventHandler(object sender, StringEventArgs e);

    /// <summary>
    /// IntEventHandler
    /// </summary>
    /// <param name="sender">sender</param>
    /// <param name="e">IntEventArgs</param>
    public delegate void IntEventHandler(object sender, IntEventArgs e);

    /// <summary>
    /// BoolEventHandler
    /// </summary>
    /// <param name="sender">sender</param>
    /// <param name="e">BoolEventArgs</param>
    public delegate void BoolEventHandler(object sender, BoolEventArgs e);

    /// <summary>
    /// GetPageTypeHandler
    /// </summary>
    /// <param name="sender">sender</param>
    /// <param name="e">GetPageTypeArgs</param>
    public delegate void GetPageTypeHandler(object sender, GetPageTypeArgs e);

    /// <summary>
    /// Has the same parameter list as IProgress.ShowAdditionalMessage, so that method can be bound
    /// to this delegate.
    /// </summary>
    public delegate void ShowAdditionalMessageHandler(string title, string text, string additionalText);

    /// <summary>
    /// Интерфейс для работы с мастером установки
    /// </summary>
    public interface IWizard
    {
        /// <summary>
        /// Проверка возможности перехода на предыдущий шаг
        /// </summary>
        /// <returns>можно ли перейти</returns>
        bool CanPrev();

        /// <summary>
        /// Тип страницы предыдущего шага
        /// </summary>
        /// <returns>тип страницы</returns>
        System.Type PrevPageType();

        /// <summary>
        /// Проверка возможности перехода на следующий шаг
        /// </summary>
        /// <returns>можно ли перейти</returns>
        bool CanNext();

        /// <summary>
        /// Тип страницы следующего шага
        /// </summary>
        /// <returns>тип страницы</returns>
        System.Type NextPageType();

        /// <summary>
        /// Проверка возможности перехода по кнопке отмены
        /// </summary>
        /// <returns>можно ли перейти</returns>
        bool CanCancel();

        /// <summary>
        /// Загрузка сессионной информации в UI
        /// </summary>
        void LoadSession();

        /// <summary>
        /// Сохранение сессионной информации
        /// </summary>
        void SaveSession();
    }

    /// <summary>
    /// Результат установки
    /// </summary>
    public enum InstallResult
    {
        /// <summary>
        /// The members have no explicit values, so Success is 0, Failed is 1 and Canceled is 2;
        /// reordering them changes those numbers for any code that stores or compares them as
        /// integers.
        /// </summary>
        Success,
        /// <summary>
        /// Failed and Canceled are separate results, so code handling Complete can tell a failed
        /// installation apart from one the user stopped.
        /// </summary>
        Failed,
        /// <summary>
        /// Canceled is the result paired with IProgress.Canceled, which reports whether the
        /// installation has been cancelled.
        /// </summary>
        Canceled
    }

    /// <summary>
    /// CompliteHandler
    /// </summary>
    /// <param name="cause">причина события</param>
    public delegate void CompliteHandler(InstallResult cause);
}
