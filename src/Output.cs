using System;
using System.IO;
using System.Web;

namespace Brimero
{
    public class Output
    {
        private const string LogDirPath = "logs";

        private static Output _outputSingleton;

        private static Output OutputSingleton
        {
            get { return _outputSingleton ?? (_outputSingleton = new Output()); }
        }

        private static bool _saveToLog = false; //если флаг в False, то сообщения не пишутся в лог-файл

        public static void saveToLog(bool flag) //запись лога
        {
            _saveToLog = flag; //если False, то не пишется в лог-файл
        }
        public StreamWriter SW { get; set; }

        public Output()
        {
            EnsureLogDirectoryExists();
        }

        ~Output()
        {
        }
        private static readonly object syncLock = new object();
        public static void WriteLine(string str) //для записи в лог
        {
            str = $"{DateTime.Now}: " + str; //добавим текущее время к логу
            if (Environment.UserInteractive) Console.WriteLine(str); //выведем строку лога на консоль
            // The console line is written even when file logging is off.
            if (!_saveToLog) return; //если _saveToLog = false, то выходим
            string projectPath = HttpRuntime.AppDomainAppPath; //тут лежит наш проект
            // AppDomainAppPath ends with a separator, so GetDirectoryName only drops it: "X:\app\"
            // gives "X:\app", not the parent folder.
            string binFolder = Path.GetDirectoryName(projectPath);// папка проекта без завершающего слеша
            // The name comes from local time, so a new file starts at local midnight, e.g.
            // logs\yyyy-MM-dd.txt under the site folder.
            string logFolder = string.Format("{0}\\{1}\\{2:yyyy-MM-dd}.txt", binFolder, LogDirPath, DateTime.Now); // полный путь к файлу лога
            try
            {
                // Concurrent requests take turns here, so appends to the same daily file don't
                // collide.
                lock (syncLock)
                {
                    // Append mode creates a missing file but not a missing logs folder; the first
                    // use of the singleton creates that folder.
                    _ = OutputSingleton;
                    StreamWriter SW = new StreamWriter(logFolder, true) { AutoFlush = true };
                    SW.WriteLine(str);
                    SW.Close();
                }

            }
            catch (UnauthorizedAccessException e)
            {
                throw new ApplicationException("Access denied. Could not instantiate StreamWriter using path: " + logFolder + ".", e);
            }
            catch (Exception)
            {
            }
        }

        private void EnsureLogDirectoryExists()
        {
            // The folder under the site folder, where WriteLine and WriteLineAlways write.
            string logDirPath = Path.Combine(Path.GetDirectoryName(HttpRuntime.AppDomainAppPath), LogDirPath);
            if (!Directory.Exists(logDirPath))
            {
                try
                {
                    Directory.CreateDirectory(logDirPath);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new ApplicationException("Access denied. Could not create log directory using path: " + logDirPath + ".", e);
                }
            }
        }

        /// <summary>
        /// Writes the line as given, with no timestamp and whatever the _saveToLog flag is.
        /// </summary>
        public static void WriteLineAlways(string str) //для записи в лог
        {
            string projectPath = HttpRuntime.AppDomainAppPath; //тут лежит наш проект
            string binFolder = Path.GetDirectoryName(projectPath);// папка проекта без завершающего слеша
            string logFolder = string.Format("{0}\\{1}\\{2:yyyy-MM-dd}.txt", binFolder, LogDirPath, DateTime.Now); // полный путь к файлу лога
            try
            {
                // The same lock as WriteLine, so writes to the daily file take turns.
                lock (syncLock)
                {
                    _ = OutputSingleton;
                    StreamWriter SW = new StreamWriter(logFolder, true) { AutoFlush = true };
                    SW.WriteLine(str);
                    SW.Close();
                }
            }
            catch (UnauthorizedAccessException e)
            {
                throw new ApplicationException("Access denied. Could not instantiate StreamWriter using path: " + logFolder + ".", e);
            }

        }
    }
}
