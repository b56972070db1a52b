/*
 * Appends dictionary records as item elements to an XML log file that several writers, possibly in
 * separate processes, share. WriteItem takes an exclusive Windows lock on a companion ".lock"
 * file, rolls the log aside once it passes the size limit, then either starts a new document or
 * seeks back over the closing tag, writes the record and closes the root again, so the file is
 * well-formed XML after each write. LogFileName must be set before the first write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

using Microsoft.Win32.SafeHandles;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Запись в журнал
    /// </summary>
    [Serializable]
    public class SharedLogWriter
    {
        /// <summary>
        /// Размер файла (1 МБ)
        /// </summary>
        private const long MaxFileSize = 1000000;

        /// <summary>
        /// Тэг
        /// </summary>
        private const string Tag = "log";

        /// <summary>
        /// NativeOverlapped для вызовов LockFileEx и UnlockFileEx
        /// </summary>
        private static NativeOverlapped _overlapped;

        /// <summary>
        /// Блокировка файла
        /// </summary>
        [DllImport("kernel32.dll")]
        protected static extern bool LockFileEx(
            SafeFileHandle hFile,
            uint dwFlags,
            uint dwReserved,
            uint nNumberOfBytesToLockLow,
            uint nNumberOfBytesToLockHigh,
            [In] ref NativeOverlapped lpOverlapped);

        /// <summary>
        /// Разблокировка файла
        /// </summary>
        [DllImport("kernel32.dll")]      
        protected static extern bool UnlockFileEx(
            SafeFileHandle hFile,
            uint dwReserved,
            uint nNumberOfBytesToLockLow,
            uint nNumberOfBytesToLockHigh,
            [In] ref NativeOverlapped lpOverlapped);

        /// <summary>
        /// Конструктор
        /// </summary>
        public SharedLogWriter()
        {
        }
              
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="logFileName">Файл лога</param>
        public SharedLogWriter(string logFileName)
        {
            LogFileName = logFileName;
        }

        /// <summary>
        /// Файл лога
        /// </summary>
        public string LogFileName { get; set; }

        /// <summary>
        /// Запись в файл
        /// </summary>
        /// <param name="dict">Словарь записей</param>
        public void WriteItem(Dictionary<string, object> dict)
        {           
            CheckLogFileName();
            CreateDirectoryIfNotExist();
            using (var externalLock = new FileStream(ExternalLockFileName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
            {
                // Flag 2 asks for an exclusive lock without the fail-immediately flag, so the call
                // waits until other holders release the same byte; the one locked byte sits at the
                // offset in the static, never-assigned and so zeroed _overlapped shared by all
                // instances.
                var lockSucceeded = LockFileEx(externalLock.SafeFileHandle, 2, 0, 1, 0, ref _overlapped);
                if (!lockSucceeded)
                {
                    throw new Exception("Ошибка при попытке заблокировать файл LOCK: "+ExternalLockFileName);
                }
                try
                {
                   // Rolling happens while the lock is held, so no other writer appends to the
                   // file as it is renamed.
                   if (CheckIsRollNecessary())
                   {
                        PerformRoll();
                   }
                   // An empty file counts as missing, so it gets the XML header and root start tag
                   // instead of a seek before its start.
                   var logFileExists = File.Exists(LogFileName) && (new FileInfo(LogFileName)).Length == 0 ? false : File.Exists(LogFileName);
                   using (var fs = new FileStream(LogFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                   {
                       using (var w = new StreamWriter(fs))
                       {
                           if (!logFileExists)
                           {
                               WriteLogStartTag(w);
                           }
                           else
                           {
                               // Moves back 8 bytes ("</", the 3-character tag, ">" and a CR LF
                               // pair) to overwrite the "</log>" line written last time; this
                               // relies on WriteLine ending lines with CR LF and on the tag being
                               // single-byte text.
                               w.BaseStream.Seek(-(2+ Tag.Length + 1 + 2), SeekOrigin.End);
                           }
                           WriteItem(dict, w);
                           // Rewriting the end tag after each item keeps the file readable as one
                           // XML document between writes.
                           WriteLogEndTag(w);
                       }
                   }
                }
                finally
                {
                    // Released in finally so a failed write does not leave other writers waiting.
                    UnlockFileEx(externalLock.SafeFileHandle, 0, 1, 0, ref _overlapped);
                }
            }
        }


        /// <summary>
        /// Запись тэга начала
        /// </summary>
        /// <param name="w">Стрим</param>
        protected void WriteLogStartTag(StreamWriter w)
        {
            w.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            w.WriteLine("<log>");
        }

        /// <summary>
        /// Запись тэга конца
        /// </summary>
        /// <param name="w">Стрим</param>
        protected void WriteLogEndTag(StreamWriter w)
        {
            w.WriteLine("</log>");
        }

        /// <summary>
        /// Запись в лог
        /// </summary>
        /// <param name="dict">словарь записей</param>
        /// <param name="w">Стрим</param>
        protected void WriteItem(Dictionary<string, object> dict, StreamWriter w)
        {           
            // Local time to the second with no zone offset, in the same format used for DateTime
            // values below.
            XElement rec = new XElement("item", new XAttribute("ts", XmlConvert.ToString(DateTime.Now, "yyyy-MM-ddTHH:mm:ss")));
            // Entries with null values are skipped, and each key goes through
            // XmlConvert.EncodeName, so a key such as "Error Text" becomes the valid element name
            // "Error_x0020_Text".
            foreach (var key in dict.Keys.Where(key => key != null).Where(key => dict[key] != null))
            {
                rec.Add(new XElement(XmlConvert.EncodeName(key), 
                                      dict[key] is DateTime ? 
                                      XmlConvert.ToString((DateTime) dict[key], "yyyy-MM-ddTHH:mm:ss") :
                                      dict[key].ToString()));
            }

            w.WriteLine(rec.ToString());
        }


        /// <summary>
        /// Получить файл внешней блокировки
        /// </summary>
        protected string ExternalLockFileName
        {
            get
            {
                // For "service.log" the lock file is "service.log.lock"; writers exclude each
                // other only when they resolve the same log name.
                return LogFileName + ".lock";
            }
        }

        /// <summary>
        /// Проверить задано ли имя файла
        /// </summary>
        protected void CheckLogFileName()
        {
            if (String.IsNullOrEmpty(LogFileName))
            {            
                throw new Exception("Не задано имя файла журнала");
            }
        }

        /// <summary>
        /// Создать папку для лог-файла
        /// </summary>
        protected void CreateDirectoryIfNotExist()
        {
            string directory = Path.GetDirectoryName(LogFileName);
            // An empty directory part means a bare file name, left to the current directory.
            if (!String.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {                    
                    Directory.CreateDirectory(directory);                    
            }
        }

        /// <summary>
        /// Проверить необходимость ролла файла лога
        /// </summary>
        protected bool CheckIsRollNecessary()
        {
            // Strictly over 1,000,000 bytes; the check runs before writing, so a file can exceed
            // the limit by one record.
            return File.Exists(LogFileName) && (new FileInfo(LogFileName)).Length > MaxFileSize;
        }

        /// <summary>
        /// Сделать ролл файла лога
        /// </summary>
        protected void PerformRoll()
        {
            // The rolled name keeps directory and extension: "service.log" becomes "service_" plus
            // the yyyyMMdd_HHmmss stamp plus ".log".
            var date = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var rolledLogFileName = String.Format(
                "{0}_{1}{2}", 
                Path.GetFileNameWithoutExtension(LogFileName), 
                date,
                Path.GetExtension(LogFileName));

            if (LogFileName == null)
                return;

            var rolledLogFilePath = Path.Combine(Path.GetDirectoryName(LogFileName), rolledLogFileName);
            // If a file with that stamp already exists, as after a second roll within the same
            // second, the move is skipped and the current log keeps growing.
            if (!File.Exists(rolledLogFilePath))
                File.Move(LogFileName, rolledLogFilePath);
        }
    }
}
