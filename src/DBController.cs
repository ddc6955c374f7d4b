/*
 * Stores the application's settings, line lists, token info, recording settings and unsent calls
 * in a local SQLite file, and holds the connection to the external recording database. GetInstance
 * creates the one instance and runs Init, which creates the file and its tables on first run and
 * otherwise just opens it. The write methods all reuse one shared command on the single
 * connection, while the read methods build their own command on that connection and return rows as
 * dictionaries keyed by column name. CheckConnection must succeed before
 * SearchRecordNameInExternalBD can work, and Close releases both connections.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Brimero.Models;
using Brimero.Models.Backend;
using Brimero.Src;
using Brimero.Src.ExternalDB;
using Brimero.LinesControl;
using static Brimero.RanComConnector;

namespace Brimero {
    /// <summary>
    /// Singleton, single thread
    /// </summary>
    internal class DBController {
        /// <summary>
        /// Opened once in Init and shared by every method for the life of the instance.
        /// </summary>
        private SQLiteConnection innerSQLiteConnection;
        /// <summary>
        /// Shared by every write method, each of which sets CommandText and adds its named
        /// parameters before ExecuteNonQuery.
        /// </summary>
        private SQLiteCommand innerSQLiteCommand;
        /// <summary>
        /// Volatile so that a thread reading it outside the lock in GetInstance sees the object
        /// only after Init has finished.
        /// </summary>
        private static volatile DBController instance;
        private static readonly object syncLock = new object();
        /// <summary>
        /// Stays 0 until CheckConnection has connected to one of the three external database types;
        /// Close uses it to decide whether externalBD needs closing.
        /// </summary>
        private int SQLType;
        /// <summary>
        /// Replaced by each CheckConnection run and used by SearchRecordNameInExternalBD.
        /// </summary>
        private IExternalBD externalBD;
        /// <summary>
        /// Taken from the first GetInstance call; CheckConnection and CheckSQLRecordModel read the
        /// record model and record lines from it.
        /// </summary>
        private Settings settings;

        private DBController() { }

        /// <summary>
        /// Получить экзмемпляр класса.
        /// </summary>
        /// <returns></returns>
        public static DBController GetInstance( Settings settings ) {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both passed the outer test from creating two
            // instances.
            if ( instance == null ) {
                lock ( syncLock ) {
                    if ( instance == null ) {
                        // The object is built and initialized in a local and published only
                        // afterwards, so if Init throws, instance stays null and the next call
                        // tries again. The settings passed to any later call are ignored.
                        DBController created = new DBController();
                        created.Init( settings );
                        instance = created;
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// Проверка, создание и подключение к файлу с БД.
        /// </summary>
        private void Init( Settings settings ) {
            // Kept for CheckConnection, which reads the recording settings through it.
            this.settings = settings;
            innerSQLiteConnection = new SQLiteConnection();
            innerSQLiteCommand = new SQLiteCommand();
            String file = settings.GetDBFilePath();
            // No external database is connected yet, so Close will not touch externalBD until
            // CheckConnection succeeds.
            SQLType = 0;

            //если файла бд нет, то создаем его, подключаемся к нему и создаем необходимые таблицы
            if ( !System.IO.File.Exists( file ) ) {
                SQLiteConnection.CreateFile( file );
                innerSQLiteConnection = new SQLiteConnection( "Data Source=" + file + ";Version=3;" );
                innerSQLiteConnection.Open();
                innerSQLiteCommand.Connection = innerSQLiteConnection;
                try {

                    // (t - время записи, model - json с информацией, type - тип звонка
                    innerSQLiteCommand.CommandText = "CREATE TABLE NotSendedCalls (id INTEGER PRIMARY KEY AUTOINCREMENT, t TIMESTAMP DEFAULT CURRENT_TIMESTAMP, model TEXT, type int);";
                    innerSQLiteCommand.ExecuteNonQuery();

                    // SaveLines writes each line's Name into id and its Number into number, so a
                    // line name can appear only once.
                    innerSQLiteCommand.CommandText = "CREATE TABLE lines (id TEXT PRIMARY KEY, number TEXT);";
                    innerSQLiteCommand.ExecuteNonQuery();

                    innerSQLiteCommand.CommandText = "CREATE TABLE redirectLines (id TEXT PRIMARY KEY);";
                    innerSQLiteCommand.ExecuteNonQuery();

                    // The settings table gets exactly one row, inserted just below. The UPDATE
                    // statements without a WHERE clause change that one row, and GetSettings reads
                    // it with LIMIT 1.
                    innerSQLiteCommand.CommandText = "CREATE TABLE settings (innerPhoneLength int, externalLineDigit int, leadBetweenInnerCalls int, leadWithOutgoingCalls int, leadWithIncomingCalls int, phoneReplacingRules TEXT, ddiInLead int, ddiInCallCard int, needRedirect int, needRecord int, needCloseCallCard int)";
                    innerSQLiteCommand.ExecuteNonQuery();

                    innerSQLiteCommand.CommandText = "INSERT INTO settings VALUES (3, 9, 1, 1, 1, '', 0, 0, 0, 0, 0);";
                    innerSQLiteCommand.ExecuteNonQuery();

                    innerSQLiteCommand.CommandText = "CREATE TABLE accessTokenInfo (accessTokenInfo TEXT,accessTokenExpireDate int,refreshTokenInfo TEXT,refreshTokenExpireDate int);";
                    innerSQLiteCommand.ExecuteNonQuery();

                    // Seeds the single row that SaveAccessTokenInfo's UPDATE overwrites and that
                    // GetAccessTokenFromDB reads.
                    innerSQLiteCommand.CommandText = "INSERT INTO accessTokenInfo VALUES ('', 0, '',  0);";
                    innerSQLiteCommand.ExecuteNonQuery();

                    // 0 - zero, 1 - mssql, 2 - mysql, 3 postgreSQL
                    innerSQLiteCommand.CommandText = "CREATE TABLE record (type int,dataSource TEXT,dataBase TEXT,username TEXT,password TEXT,filePatch TEXT,sqlQuery TEXT);";
                    innerSQLiteCommand.ExecuteNonQuery();

                    // 0 - zero, 1 - mssql, 2 - mysql, 3 postgreSQL
                    innerSQLiteCommand.CommandText = "INSERT INTO record VALUES (1, '.\\SQLEXPRESS', 'SpRecord', 'sa', '1234', 'C:\\Program Files (x86)\\SpRecord3', '');";
                    innerSQLiteCommand.ExecuteNonQuery();

                    // Each daldarenLineName maps to at most one external line name.
                    innerSQLiteCommand.CommandText = "CREATE TABLE recordLines (daldarenLineName TEXT PRIMARY KEY,externalBDLineName TEXT);";
                    innerSQLiteCommand.ExecuteNonQuery();
                } catch ( SQLiteException e ) {
                    // Logs the full message and stack trace, then rethrows a plain Exception that
                    // carries only the message; GetInstance then leaves instance null.
                    Output.WriteLine( e.Message + "\n" + e.StackTrace );
                    throw new Exception( e.Message );
                }
            } else {
                // Open existing file
                innerSQLiteConnection = new SQLiteConnection( "Data Source=" + file + ";Version=3;" );
                innerSQLiteConnection.Open();
                innerSQLiteCommand.Connection = innerSQLiteConnection;
            }
        }

        /// <summary>
        /// Сохраняет основные параметры
        /// </summary>
        /// <param name="webModel"></param>
        internal void SaveAppParams( WebModel webModel ) {
            // Each flag is written as "1" or "0". With no WHERE clause, the statement updates the
            // single settings row.
            innerSQLiteCommand.CommandText = "UPDATE settings set leadBetweenInnerCalls = @leadBetweenInnerCalls, leadWithOutgoingCalls = @leadWithOutgoingCalls, leadWithIncomingCalls = @leadWithIncomingCalls, ddiInLead = @ddiInLead, ddiInCallCard = @ddiInCallCard, needCloseCallCard = @needCloseCallCard";
            innerSQLiteCommand.Parameters.AddWithValue( "@leadBetweenInnerCalls", webModel.LeadBetweenInnerCalls ? "1" : "0" );
            innerSQLiteCommand.Parameters.AddWithValue( "@leadWithOutgoingCalls", webModel.LeadWithOutgoingCalls ? "1" : "0" );
            innerSQLiteCommand.Parameters.AddWithValue( "@leadWithIncomingCalls", webModel.LeadWithIncomingCalls ? "1" : "0" );
            innerSQLiteCommand.Parameters.AddWithValue( "@ddiInLead", webModel.DDIInLead ? "1" : "0" );
            innerSQLiteCommand.Parameters.AddWithValue( "@ddiInCallCard", webModel.DDIInCallCard ? "1" : "0" );
            // The close flag is kept only when the call card flag is also set. For example,
            // NeedCloseCallCard true with DDIInCallCard false stores "0".
            innerSQLiteCommand.Parameters.AddWithValue( "@needCloseCallCard", ( webModel.NeedCloseCallCard && webModel.DDIInCallCard ) ? "1" : "0" );
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Сохраняет параметры номера
        /// </summary>
        /// <param name="webModel"></param>
        internal void SaveNumberParams( WebModel webModel ) {
            // The parameter names ExternalLineDigit and the column name externalLineDigit still
            // match, because SQLite compares column names without regard to case.
            innerSQLiteCommand.CommandText = "UPDATE settings set innerPhoneLength = @innerPhoneLength, ExternalLineDigit = @ExternalLineDigit, phoneReplacingRules = @phoneReplacingRules ";
            innerSQLiteCommand.Parameters.AddWithValue( "@innerPhoneLength", webModel.InnerPhoneLength );
            innerSQLiteCommand.Parameters.AddWithValue( "@ExternalLineDigit", webModel.ExternalLineDigit );
            // The replacement rules list is stored as one JSON string in the phoneReplacingRules
            // TEXT column.
            innerSQLiteCommand.Parameters.AddWithValue( "@phoneReplacingRules", Utils.ToJson( webModel.PhoneReplacingRulesList ) );
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Сохраняет параметры перенапрявления
        /// </summary>
        /// <param name="needRedirect"></param>
        internal void SaveNeedRedirect( bool needRedirect ) {
            innerSQLiteCommand.CommandText = "UPDATE settings set needRedirect = @needRedirect ";
            innerSQLiteCommand.Parameters.AddWithValue( "@needRedirect", needRedirect );
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Сохраняет параметры записи
        /// </summary>
        /// <param name="needRecord"></param>
        internal void SaveNeedRecord( bool needRecord ) {
            innerSQLiteCommand.CommandText = "UPDATE settings set needRecord = @needRecord ";
            innerSQLiteCommand.Parameters.AddWithValue( "@needRecord", needRecord );
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Обновляет данные в этом случае одна настройка.
        /// </summary>
        /// <param name="key">столбец, который нужно обновить</param>
        /// <param name="value">значение, которое нужно обновить</param>
        public void UpdateOneSetting( String key, string value ) {
            // The key is pasted into the SQL text, so only these four column names ever reach it.
            // Any other key falls through the switch and changes nothing.
            switch ( key ) {
                case "innerPhoneLength":
                case "leadBetweenInnerCalls":
                case "leadWithOutgoingCalls":
                case "leadWithIncomingCalls":
                innerSQLiteCommand.CommandText = "UPDATE settings set " + key + " = @val";
                innerSQLiteCommand.Parameters.AddWithValue( "@val", value );
                innerSQLiteCommand.ExecuteNonQuery();
                break;
            }
        }

        /// <summary>
        /// Вывод настроек из БД.
        /// </summary>
        public Dictionary<String, String> GetSettings() {
            Dictionary<String, String> ret = new Dictionary<String, String>();
            try {
                // Uses its own command on the shared connection rather than innerSQLiteCommand.
                SQLiteCommand command = new SQLiteCommand() { Connection = innerSQLiteConnection, CommandText = "SELECT * FROM settings LIMIT 1" };
                using ( SQLiteDataReader reader = command.ExecuteReader() ) {
                    while ( reader.Read() ) {
                        for ( int i = 0; i < reader.FieldCount; i++ ) {
                            // The result maps each settings column name to its value as text; a
                            // NULL column becomes "" because DBNull.ToString returns an empty
                            // string. If the table has no row, an empty dictionary is returned.
                            ret.Add( reader.GetName( i ), reader[i].ToString() );
                        }
                    }
                }
                return ret;
            } catch ( SQLiteException e ) {
                Output.WriteLine( "Error: " + e.Message );
                // Only the message is logged and rethrown, so callers see a plain Exception
                // instead of SQLiteException.
                throw new Exception( e.Message );
            }
        }

        /// <summary>
        /// Вывод линий из БД.
        /// </summary>
        public List<Dictionary<String, String>> GetControlLines() {
            List<Dictionary<String, String>> ret = new List<Dictionary<String, String>>();
            try {
                SQLiteCommand command = new SQLiteCommand() { Connection = innerSQLiteConnection, CommandText = "SELECT * FROM lines" };
                using ( SQLiteDataReader reader = command.ExecuteReader() ) {
                    while ( reader.Read() ) {
                        Dictionary<String, String> line = new Dictionary<String, String>();
                        for ( int i = 0; i < reader.FieldCount; i++ ) {
                            // Each row becomes a dictionary with the keys id and number.
                            line.Add( reader.GetName( i ), reader[i].ToString() );
                        }
                        ret.Add( line );
                    }
                }
                return ret;
            } catch ( SQLiteException e ) {
                Output.WriteLine( "Error: " + e.Message );
                throw new Exception( e.Message );
            }
        }

        /// <summary>
        /// Сохраняет линии
        /// </summary>
        /// <param name="webLineModelDictionary"></param>
        internal void SaveLineParams( List<WebLineModel> webLineModelDictionary ) {
            // Deleting first makes the save a full replacement, so the table ends up holding
            // exactly the given lines.
            ClearLines();
            // A null or empty list therefore leaves no lines stored.
            if ( webLineModelDictionary != null && webLineModelDictionary.Any() ) {
                SaveLines( webLineModelDictionary );
            }
        }

        private void ClearLines() {
            innerSQLiteCommand.CommandText = "DELETE FROM lines;";
            innerSQLiteCommand.ExecuteNonQuery();
        }

        private void SaveLines( List<WebLineModel> webLineModelDictionary ) {
            foreach ( WebLineModel line in webLineModelDictionary ) {
                // Lines with an empty Name are skipped. Two lines with the same Name collide on
                // the id primary key, and ExecuteNonQuery throws after the rows before it are
                // already inserted.
                if ( line.Name != "" ) {
                    innerSQLiteCommand.CommandText = "INSERT INTO lines (id, number) VALUES(@id, @number)";
                    innerSQLiteCommand.Parameters.AddWithValue( "@id", line.Name );
                    innerSQLiteCommand.Parameters.AddWithValue( "@number", line.Number );
                    innerSQLiteCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Вывод линий перенаправления из БД.
        /// </summary>
        public List<WebRedirectLineModel> GetControlRedirectLinesFromDB() {
            List<WebRedirectLineModel> ret = new List<WebRedirectLineModel>();
            try {
                SQLiteCommand command = new SQLiteCommand() { Connection = innerSQLiteConnection, CommandText = "SELECT * FROM redirectLines" };
                using ( SQLiteDataReader reader = command.ExecuteReader() ) {
                    while ( reader.Read() ) {
                        // Reads the id column by position, and every stored line is built with
                        // true as its second argument.
                        ret.Add( new WebRedirectLineModel( reader[0].ToString(), true ) );
                    }
                }
                return ret;
            } catch ( SQLiteException e ) {
                Output.WriteLine( "Error: " + e.Message );
                throw new Exception( e.Message );
            }
        }

        /// <summary>
        /// Сохраняет линии перенаправления
        /// </summary>
        /// <param name="webRedirectLineModelList"></param>
        internal void SaveRedirectLineParams( List<WebRedirectLineModel> webRedirectLineModelList ) {

            // Uses the same clear-then-insert replacement as SaveLineParams, but with no filter on
            // empty names; a repeated Name throws on the id primary key.
            ClearRedirectLines();
            if ( webRedirectLineModelList != null && webRedirectLineModelList.Any() ) {
                foreach ( WebRedirectLineModel line in webRedirectLineModelList ) {
                    innerSQLiteCommand.CommandText = "INSERT INTO redirectLines (id) VALUES(@id)";
                    innerSQLiteCommand.Parameters.AddWithValue( "@id", line.Name );
                    innerSQLiteCommand.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Очищает линии перенаправления
        /// </summary>
        public void ClearRedirectLines() {
            // Public, so a caller can empty the redirect list without saving a new one.
            innerSQLiteCommand.CommandText = "DELETE FROM redirectLines;";
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Получение настроек записи из бд
        /// </summary>
        /// <returns></returns>
        public Dictionary<String, String> GetRecordSettings() {
            Dictionary<String, String> ret = new Dictionary<String, String>();
            try {
                SQLiteCommand command = new SQLiteCommand() { Connection = innerSQLiteConnection, CommandText = "SELECT * FROM record LIMIT 1" };
                using ( SQLiteDataReader reader = command.ExecuteReader() ) {
                    while ( reader.Read() ) {
                        for ( int i = 0; i < reader.FieldCount; i++ ) {
                            // Keys are the record columns type, dataSource, dataBase, username,
                            // password, filePatch and sqlQuery; on an empty table the dictionary
                            // stays empty.
                            ret.Add( reader.GetName( i ), reader[i].ToString() );
                        }
                    }
                }
                return ret;
            } catch ( SQLiteException e ) {
                Output.WriteLine( "Error: " + e.Message );
                throw new Exception( e.Message );
            }
        }

        /// <summary>
        /// Сохраняет настройки записи
        /// </summary>
        /// <param name="SQLRecordModel"></param>
        public void SaveRecordSettings( SQLRecordModel SQLRecordModel ) {
            // Updates every record column except sqlQuery, which only SaveRecordSQLQuery changes,
            // so saving the connection settings keeps the stored query.
            innerSQLiteCommand.CommandText = "UPDATE record set type = @type, dataSource = @dataSource, dataBase = @dataBase, username = @username, password = @password, filePatch = @filePatch ";
            innerSQLiteCommand.Parameters.AddWithValue( "@type", SQLRecordModel.SQLType );
            innerSQLiteCommand.Parameters.AddWithValue( "@dataSource", SQLRecordModel.SQLDataSource );
            innerSQLiteCommand.Parameters.AddWithValue( "@dataBase", SQLRecordModel.SQLDataBase );
            innerSQLiteCommand.Parameters.AddWithValue( "@username", SQLRecordModel.SQLUserName );
            innerSQLiteCommand.Parameters.AddWithValue( "@password", SQLRecordModel.SQLPassword );
            innerSQLiteCommand.Parameters.AddWithValue( "@filePatch", SQLRecordModel.FilePatch );
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Сохраняет запрос записей
        /// </summary>
        /// <param name="SQLQuery"></param>
        public void SaveRecordSQLQuery( String SQLQuery ) {
            innerSQLiteCommand.CommandText = "UPDATE record set sqlQuery = @sqlQuery";
            innerSQLiteCommand.Parameters.AddWithValue( "@sqlQuery", SQLQuery );
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Вывод линий из БД.
        /// </summary>
        public List<Dictionary<String, String>> GetRecordLinesFromDB() {
            List<Dictionary<String, String>> ret = new List<Dictionary<String, String>>();
            try {
                SQLiteCommand command = new SQLiteCommand() { Connection = innerSQLiteConnection, CommandText = "SELECT * FROM recordLines" };
                using ( SQLiteDataReader reader = command.ExecuteReader() ) {
                    while ( reader.Read() ) {
                        Dictionary<String, String> line = new Dictionary<String, String>();
                        for ( int i = 0; i < reader.FieldCount; i++ ) {
                            // Each row becomes a dictionary with the keys daldarenLineName and
                            // externalBDLineName.
                            line.Add( reader.GetName( i ), reader[i].ToString() );
                        }
                        ret.Add( line );
                    }
                }
                return ret;
            } catch ( SQLiteException e ) {
                Output.WriteLine( "Error: " + e.Message );
                throw new Exception( e.Message );
            }
        }

        /// <summary>
        /// Сохраняет линии для записи
        /// </summary>
        /// <param name="recordLineModelList"></param>
        internal void SaveRecordLineParams( Dictionary<string, string> recordLineModelList ) {
            // Replaces the whole mapping: a null or empty dictionary leaves recordLines empty.
            ClearRecordLines();
            if ( recordLineModelList != null && recordLineModelList.Any() ) {
                foreach ( KeyValuePair<string, string> keyValuePair in recordLineModelList ) {
                    // Dictionary keys are unique, so the input cannot collide on the
                    // daldarenLineName primary key.
                    innerSQLiteCommand.CommandText = "INSERT INTO recordLines (daldarenLineName, externalBDLineName) VALUES(@daldarenLineName, @externalBDLineName)";
                    innerSQLiteCommand.Parameters.AddWithValue( "@daldarenLineName", keyValuePair.Key );
                    innerSQLiteCommand.Parameters.AddWithValue( "@externalBDLineName", keyValuePair.Value );
                    innerSQLiteCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Очищает линии записи
        /// </summary>
        private void ClearRecordLines() {
            innerSQLiteCommand.CommandText = "DELETE FROM recordLines;";
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Получить AccessTokenInfo
        /// </summary>
        public Dictionary<string, string> GetAccessTokenFromDB() {
            Dictionary<String, String> ret = new Dictionary<String, String>();
            try {
                SQLiteCommand command = new SQLiteCommand() { Connection = innerSQLiteConnection, CommandText = "SELECT * FROM accessTokenInfo LIMIT 1" };
                using ( SQLiteDataReader reader = command.ExecuteReader() ) {
                    while ( reader.Read() ) {
                        for ( int i = 0; i < reader.FieldCount; i++ ) {
                            ret.Add( reader.GetName( i ), reader[i].ToString() );
                        }
                    }
                }
                return ret;
            } catch ( SQLiteException e ) {
                Output.WriteLine( "Error: " + e.Message );
                throw new Exception( e.Message );
            }
        }

        /// <summary>
        /// Сохранить AccessTokenInfo
        /// </summary>
        /// <param name="accessTokenInfo"></param>
        public void SaveAccessTokenInfo( Dictionary<string, string> accessTokenInfo ) {
            innerSQLiteCommand.CommandText = "UPDATE accessTokenInfo set accessTokenInfo = @accessTokenInfo, accessTokenExpireDate = @accessTokenExpireDate, refreshTokenInfo = @refreshTokenInfo, refreshTokenExpireDate = @refreshTokenExpireDate";
            // All four keys must be present in the dictionary. A missing key throws
            // KeyNotFoundException here, before the UPDATE runs, so the stored row stays as it
            // was.
            innerSQLiteCommand.Parameters.AddWithValue( "@accessTokenInfo", accessTokenInfo["accessTokenInfo"] );
            innerSQLiteCommand.Parameters.AddWithValue( "@accessTokenExpireDate", accessTokenInfo["accessTokenExpireDate"] );
            innerSQLiteCommand.Parameters.AddWithValue( "@refreshTokenInfo", accessTokenInfo["refreshTokenInfo"] );
            innerSQLiteCommand.Parameters.AddWithValue( "@refreshTokenExpireDate", accessTokenInfo["refreshTokenExpireDate"] );
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Вывод не отправленных вызовов
        /// </summary>
        public List<Dictionary<String, object>> GetNotSendedCalls() {
            List<Dictionary<String, object>> ret = new List<Dictionary<String, object>>();

            try {
                // Ordering by the AUTOINCREMENT id returns the calls in the order they were added,
                // oldest first.
                SQLiteCommand command = new SQLiteCommand() { Connection = innerSQLiteConnection, CommandText = "SELECT * FROM NotSendedCalls order by id" };
                using ( SQLiteDataReader reader = command.ExecuteReader() ) {
                    while ( reader.Read() ) {
                        Dictionary<String, object> call = new Dictionary<String, object>();
                        for ( int i = 0; i < reader.FieldCount; i++ ) {
                            // Unlike the other readers, values are kept as their raw database
                            // objects instead of strings, under the keys id, t, model and type.
                            call.Add( reader.GetName( i ), reader[i] );
                        }
                        ret.Add( call );
                    }
                }
                return ret;
            } catch ( SQLiteException e ) {
                Output.WriteLine( "Error: " + e.Message );
                throw new Exception( e.Message );
            }
        }

        /// <summary>
        /// Удаляет вызов по его id
        /// </summary>
        /// <param name="id"> Id вызова </param>
        public void DeleteCallFromNotSendedCalls(String id) {
            // Removes one row that GetNotSendedCalls returned, given its id as text.
            innerSQLiteCommand.CommandText = "DELETE FROM NotSendedCalls where id = @id";
            innerSQLiteCommand.Parameters.AddWithValue( "@id", id );
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Only model and type are supplied; the table fills in id through AUTOINCREMENT and t
        /// through CURRENT_TIMESTAMP. The row stays until DeleteCallFromNotSendedCalls removes it.
        /// </summary>
        public void AddCallInformationToDb(String json, CallTypes type ) {
            innerSQLiteCommand.CommandText = "INSERT INTO NotSendedCalls (model, type) VALUES(@json, @type)";
            innerSQLiteCommand.Parameters.AddWithValue( "@json", json );
            innerSQLiteCommand.Parameters.AddWithValue( "@type", type );
            innerSQLiteCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Проверка записи
        /// </summary>
        public void CheckConnection() {
            try {
                SQLRecordModel record = settings.GetSQLRecordModel();

                // Validation runs before anything is closed, so a rejected record model leaves the
                // previous external connection as it was.
                CheckSQLRecordModel( record );

                // Closes the old external connection before a new one replaces it.
                if ( externalBD != null ) {
                    externalBD.Close();
                }

                // 0 - zero, 1 - mssql, 2 - mysql, 3 postgreSQL
                switch ( record.SQLType ) {
                    case (int)ExternalDBType.MSSQL:
                    externalBD = new MSSQL( record );
                    externalBD.CheckConnection();
                    // SQLType is updated only after the new connection's CheckConnection returns
                    // without throwing.
                    SQLType = (int)ExternalDBType.MSSQL;
                    break;
                    case (int)ExternalDBType.MySQL:
                    externalBD = new MySQL( record );
                    externalBD.CheckConnection();
                    SQLType = (int)ExternalDBType.MySQL;
                    break;
                    case (int)ExternalDBType.PostgreSQL:
                    externalBD = new PostgreSQL( record );
                    externalBD.CheckConnection();
                    SQLType = (int)ExternalDBType.PostgreSQL;
                    break;
                }
                // Reached only when validation and the connection check both pass.
                settings.SetRecordWork( true );
            } catch ( Exception e ) {
                // Every failure is caught and logged here and not rethrown, so callers get no
                // error from this method; SetRecordWork(true) is then skipped.
                Output.WriteLine( "CreateExternalBD\n" + e.Message + "\n" + e.StackTrace );
            }
        }

        private void CheckSQLRecordModel( SQLRecordModel SQLRecordModel ) {
            if ( SQLRecordModel == null )
                throw new Exception( "SQLRecordModel null" );

            // Every connection field, the file path and the query must be non-empty, and the type
            // must be non-zero. For example, the seeded record row has an empty sqlQuery and fails
            // here.
            if ( string.IsNullOrEmpty( SQLRecordModel.FilePatch ) || SQLRecordModel.SQLType == 0 || string.IsNullOrEmpty( SQLRecordModel.SQLDataSource ) ||
                 string.IsNullOrEmpty( SQLRecordModel.SQLDataBase ) || string.IsNullOrEmpty( SQLRecordModel.SQLUserName ) ||
                 string.IsNullOrEmpty( SQLRecordModel.SQLPassword ) || string.IsNullOrEmpty( SQLRecordModel.SQLQuery ) )
                throw new Exception( "один из элементов null в " + Utils.ToJson( SQLRecordModel ) );

            // Recording also needs at least one entry in the record line mapping held by settings.
            if ( settings.RecordLines == null || settings.RecordLines.Count < 1 )
                throw new Exception( "RecordLines null" );
        }

        /// <summary>
        /// Uses the connection that the last CheckConnection made; the recording lookup of each
        /// finished call calls CheckConnection before its first search, so settings saved on the page take effect at once.
        /// </summary>
        public String SearchRecordNameInExternalBD( NewCallModel newCallModel, ConnectedCallModel connectedCall, String externalLineName ) {
            // Passes the call models and the external line name straight to whichever external
            // database the last CheckConnection created.
            return externalBD.SearchRecordName( newCallModel, connectedCall, externalLineName );
        }

        /// <summary>
        /// Закрывает все соединенения.
        /// </summary>
        public void Close() {
            // A non-zero SQLType means CheckConnection has connected at least once, so externalBD
            // is set.
            if ( SQLType != 0 ) {
                externalBD.Close();
            }
            // The command is disposed before the connection it uses.
            innerSQLiteCommand.Dispose();
            innerSQLiteConnection.Dispose();
        }
    }
}
