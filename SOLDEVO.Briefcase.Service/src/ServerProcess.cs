namespace SOLDEVO.Briefcase.Service
{
    using System;
    using SuperSocket.WebSocket;
    using SOLDEVO.Briefcase.Common;

    /// <summary>
    /// Members carry implicit values (Parcel = 0, News = 1, Meeting = 2), so inserting or
    /// reordering members shifts the number of every later one. Any integer already kept or
    /// compared would then name a different member.
    /// </summary>
    internal enum ConvertEntityType
    {
        Parcel,
        News,
        Meeting
    }

    /// <summary>
    /// Команда
    /// </summary>
    /// <param name="command">Команда</param>
    /// <param name="context">Контекст подключения</param>
    /// <returns>Результат</returns>
    public delegate Command CommandDelegate(Command command, WebSocketSession context);

    /// <summary>
    /// Команда с доп.данными
    /// </summary>
    /// <param name="command">Команда</param>
    /// <param name="data">Буфер</param>
    /// <param name="context">Контекст подключения</param>
    public delegate Command CommandDelegateWithData(Command command, Byte[] data, WebSocketSession context);   

    /// <summary>
    /// Интрефейс для простых процессов
    /// </summary>
    public interface IServerProcess
    {
        /// <summary>
        /// Флаг окончания обработки
        /// </summary>
        bool IsStopped { get; }

        /// <summary>
        /// Выставляет флаг окончания обработки
        /// </summary>
        void Stop();

        /// <summary>
        /// Запускает метод обработки процесса (ожидание) до момента выставления флага завершения обработки процесса (IsStopped)
        /// </summary>
        void Run();
    }
}
