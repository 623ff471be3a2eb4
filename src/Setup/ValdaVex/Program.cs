/*
 * Restores a SQL Server database from a backup file, driven by NAME=value command-line arguments
 * and reporting through the console and the process exit code. Main reads the arguments, works out
 * the instance's backup folder (registry first, then a query to the server), makes sure the .bak
 * is in the program folder (unzipping if needed), copies it into that folder and runs the restore.
 * Every database step opens its own connection to master through OpenMasterConnection, which tries
 * SA first and then Windows authentication. The static attempt counter is shared across those
 * connections, so it also shapes the retry-on-stopped-service logic and the final exit code.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Diagnostics;

namespace ValdaVex
{
    class Program
    {
        /// <summary>
        /// Outcome codes whose numeric values (0 to 5 in declaration order) become the process exit
        /// code through DisplayInfo.
        /// </summary>
        private enum eMountDbErrorCodes
        {
            NoError = 0
            , MissingValue
            , ErrorInesperado
            , ErrorAlDescomprimir
            , ErrorAlCopiarBak
            , ErrorDeBaseDeDatos
        };

        /// <summary>
        /// Last outcome set through DisplayInfo; it is written in several places but only the exit
        /// code returned from Main leaves the process.
        /// </summary>
        private static eMountDbErrorCodes _ErrorCode;
        /// <summary>
        /// Counts connection open attempts over the whole run, across every call to
        /// OpenMasterConnection, and is never reset after Main starts.
        /// </summary>
        private static int _NroIntentosOpenConnection;


        static int Main(string[] args)
        {
            _NroIntentosOpenConnection = 0;
            Console.WriteLine("****************************************************");
            Console.WriteLine("** ValdaVex " + AppAssemblyVersion());
            Console.WriteLine("** " + DateTime.UtcNow.ToShortDateString()
                + " " + DateTime.UtcNow.ToShortTimeString());
            Console.WriteLine("****************************************************");
            // The exit code starts at -1, so a path that never calls DisplayInfo or RestoreBackup
            // ends with -1.
            _ErrorCode = eMountDbErrorCodes.MissingValue;
            int exitCode = -1;
            if (args == null)
            {
                DisplayInfo(ref exitCode, eMountDbErrorCodes.MissingValue, "Número de argumentos erróneos");
                
            }
            else
            {
                try
                {
                    // A missing or empty argument throws ApplicationException, which the catch
                    // below turns into ErrorInesperado (exit code 2).
                    string instanceName = GetArgumentValue(args, "INSTANCENAME");
                    string saPwd = GetArgumentValue(args, "SAPWD");
                    string dbName = GetArgumentValue(args, "DBNAME");
                    string zipFileName = GetArgumentValue(args, "ZIPFILE");
                    string bakFileName = GetArgumentValue(args, "BAKFILE");
                    // Resolved before the unzip step; when the registry has no SQLPath this
                    // already opens a connection and raises the shared attempt counter to 1.
                    string sqlBackupPath = SQLBackupPath(instanceName, saPwd);
                    if (IsReadyToCopyBackup(zipFileName, bakFileName, ref exitCode))
                    {
                        // An empty backup path short-circuits the copy and reports
                        // ErrorAlCopiarBak (4); a failing File.Copy instead throws and ends as
                        // ErrorInesperado (2).
                        if (sqlBackupPath != "" && CopyBackup(AppPath(), sqlBackupPath, bakFileName))
                        {
                            // RestoreBackup returns 0 on success, -1 when the connection could not
                            // open or the database is missing afterwards, and the SQL error number
                            // on a SqlException.
                            exitCode = RestoreBackup(instanceName, saPwd, dbName, Path.Combine(sqlBackupPath, bakFileName));
                            if (exitCode == 0)
                            {
                                DisplayInfo(ref exitCode, eMountDbErrorCodes.NoError, "Proceso Finalizado");
                            }
                        }
                        else
                        {
                            DisplayInfo(ref exitCode, eMountDbErrorCodes.ErrorAlCopiarBak, "No se pudo copiar el respaldo en "
                                + sqlBackupPath);
                        }
                    }                    
                }
                catch (Exception ex)
                {
                    DisplayInfo(ref exitCode, eMountDbErrorCodes.ErrorInesperado, ex.Message);
                }
            }
            // Success that needed more than one open attempt becomes exit code 17. For example,
            // with no SQLPath in the registry, SqlBackupDir opens once (count 1) and RestoreBackup
            // opens again (count 2), so a clean restore still returns 17.
            if (exitCode == 0
                && _NroIntentosOpenConnection > 1)
            {
                exitCode = 17;
            }     
            Console.WriteLine("Exit code: " + exitCode.ToString());
            Console.WriteLine("Finalizando....");
            // Keeps the console output visible for five seconds before the process ends.
            Thread.Sleep(5000);
            return exitCode;
        }


        /// <summary>
        /// Records the outcome in the shared field and copies its numeric value into the caller's
        /// exit code before printing the message.
        /// </summary>
        private static void DisplayInfo(ref int refExitCode, eMountDbErrorCodes valValue, string valDisplay)
        {
            _ErrorCode = valValue;
            refExitCode = (int)_ErrorCode;
            Console.WriteLine(valDisplay);
        }


        /// <summary>
        /// Obtiene el valor indicado en el array de argumentos.
        /// El formato que se espera de los argumentos es: [nombre del argumento]=[valor del argumento]
        /// </summary>
        /// <param name="valArgs">Array de argumentos</param>
        /// <param name="valSearchedItem">Nombre del argumento del que se desea obtener valor.</param>
        private static string GetArgumentValue(string[] valArgs, string valSearchedItem)
        {
            string retVal = string.Empty;
            foreach (string item in valArgs)
            {
                // Matches the name plus '=' as a case-insensitive prefix, so DBNAME=x never
                // matches a search for INSTANCENAME; the first matching argument wins.
                if (item.StartsWith(valSearchedItem + "=", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Takes everything after the first '=', so DBNAME=A=B yields "A=B".
                    retVal = item.Substring(item.IndexOf('=') + 1);
                    break;
                }
            }
            // An argument given with an empty value is treated the same as a missing one.
            if (string.IsNullOrEmpty(retVal))
            {
                throw new ApplicationException("Se espera que se proporcione el valor del parámetro " +
                    valSearchedItem);
            }
            return retVal;
        }


        /// <summary>
        /// Folder of the running program; the zip is extracted here and the .bak is expected here.
        /// </summary>
        private static string AppPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }


        private static bool Unzip(string valAppPath, string valZipFileName, string valBakName)
        {
            Console.WriteLine("Descomprimiendo archivos...");
            // Se descomprime en valAppPath, sin la barra final que escaparía la comilla de cierre.
            Shell(Path.Combine(valAppPath, "unzip.exe"), "-o \"" + valZipFileName + "\" -d \"" + valAppPath.TrimEnd('\\') + "\"", true, -1, ProcessWindowStyle.Normal);
            // The external tool's exit code is ignored; success is judged only by the .bak now
            // existing in the program folder. If unzip.exe is absent, Shell starts nothing and
            // this returns false unless the file was already there.
            return FileExists(Path.Combine(valAppPath, valBakName));
        }

        
        /// <summary>
        /// Overwrites any file of the same name in the SQL backup folder; File.Copy throws if the
        /// source is missing, and that exception reaches Main.
        /// </summary>
        private static bool CopyBackup(string valAppPath, string valSqlBackupPath, string valBakName)
        {
            Console.WriteLine("Copiando respaldo...");
            File.Copy(Path.Combine(valAppPath, valBakName),
                Path.Combine(valSqlBackupPath, valBakName), true);
            return FileExists(Path.Combine(valSqlBackupPath, valBakName));
        }


        /// <summary>
        /// An empty path counts as not existing without touching the file system.
        /// </summary>
        private static bool FileExists(string valPath)
        {
            bool retVal = false;
            if (valPath != "")
            {
                retVal = File.Exists(valPath);
            }
            return retVal;
        }


        /// <summary>
        /// Starts an executable and returns its exit code, or -1 when the file does not exist.
        /// </summary>
        private static int Shell(string valFileName,
                                 string valArguments,
                                 bool valWaitForExit,
                                 int valMillisecondsToWait,
                                 ProcessWindowStyle valWindowStyle)
        {
            int retVal = -1;
            if (!FileExists(valFileName))
            {
                return retVal;
            }
            Process ps = new Process();
            ps.EnableRaisingEvents = true;
            ps.StartInfo.FileName = valFileName;
            if (valArguments != "")
            {
                ps.StartInfo.Arguments = valArguments;
            }
            ps.StartInfo.WindowStyle = valWindowStyle;
            ps.Start();
            if (valWaitForExit)
            {
                // A positive value bounds the wait; zero or negative, as Unzip passes, waits until
                // the process exits.
                if (valMillisecondsToWait > 0)
                {
                    ps.WaitForExit(valMillisecondsToWait);
                }
                else
                {
                    ps.WaitForExit();
                }
            }
            retVal = ps.ExitCode;
            return retVal;
        }


        /// <summary>
        /// Resolves the folder the backup is copied into, which must be readable by the SQL Server
        /// service for the later RESTORE.
        /// </summary>
        private static string SQLBackupPath(string valInstanceName, string valSAPwd)
        {
            string retVal = string.Empty;
            // Reads SQLPath under the instance's Setup key in HKLM; for an instance path of
            // C:\X\MSSQL, the result below becomes C:\X\MSSQL\Backup.
            object result = QueryLocalMachineValue("SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + valInstanceName + "\\Setup", "SQLPath");
            if (result != null)
            {
                retVal = result.ToString();
            }
            if (string.IsNullOrEmpty(retVal))
            {
                // Without a registry value the server is asked for its BackupDirectory; an empty
                // string here makes Main skip the copy.
                retVal = SqlBackupDir(valInstanceName, valSAPwd);
            }
            else
            {
                // TalroRo no usa este método (para obtener el path)
                // porque los valores que lee no cambian cuando se 
                // cambia el directorio de BAckup en Propiedades de base de datos.
                // Se mantiene este comentario para que no haya confusión.
                retVal = Path.Combine(retVal, "Backup");
            }
            return retVal;
        }


        private static object QueryLocalMachineValue(string valSubKey, string valKeyName)
        {
            object retVal = null;
            // Returns null when the key is absent, which callers treat as no value.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(valSubKey);
            if (rk != null)
            {
                retVal = rk.GetValue(valKeyName);
                rk.Close();
            }
            return retVal;
        }


        /// <summary>
        /// Drops DEMO databases first, runs the restore batch, then confirms with db_id that the
        /// database exists.
        /// </summary>
        private static int RestoreBackup(string valInstanceName, string valSAPwd, string valDbName, string valBakFileAndPathName)
        {
            int retVal = -1;
            try
            {
                Console.WriteLine("Estableciendo conexión al servidor de datos...");
                SqlConnection sqlConnection = null;
                if (OpenMasterConnection(out sqlConnection, valInstanceName, valSAPwd))
                {
                    Console.WriteLine("ServerVersion: {0}", sqlConnection.ServerVersion);
                    Console.WriteLine("State: {0}", sqlConnection.State);
                    Console.WriteLine("Restaurando el respaldo...");
                    SqlCommand sqlCommand = new SqlCommand();
                    // Only databases whose name contains DEMO are dropped; other existing
                    // databases stay and the restore batch below skips them.
                    DropDatabase(valDbName, ref sqlConnection);
                    // The batch restores only when db_id is null, so for an existing non-DEMO
                    // database nothing is restored and the db_id check that follows still reports
                    // success.
                    sqlCommand.CommandText = SqlRestoreDb(valDbName, valBakFileAndPathName);
                    Console.WriteLine("Query: {0}", sqlCommand.CommandText);
                    sqlCommand.CommandType = CommandType.Text;
                    sqlCommand.CommandTimeout = 0; // Sin timeout
                    sqlCommand.Connection = sqlConnection;
                    sqlCommand.ExecuteNonQuery();
                    // Validando que la base de datos exista
                    sqlCommand.CommandText = "SELECT db_id(@dbName)";
                    // The parameter is added only for this second command; the earlier restore
                    // text has no parameters.
                    sqlCommand.Parameters.AddWithValue("@dbName", valDbName);
                    object result = sqlCommand.ExecuteScalar();
                    Console.WriteLine("Cerrando conexión al servidor de datos...");
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    // db_id returns NULL when the database does not exist, which leaves the result
                    // at -1.
                    if (result != null && result != DBNull.Value)
                    {
                        retVal = 0;
                    }
                }
                else
                {
                    Console.WriteLine("No se pudo abrir la conexión.");
                }
            }
            catch (SqlException ex)
            {
                DisplayInfo(ref retVal, eMountDbErrorCodes.ErrorDeBaseDeDatos, ex.Message
                    + Environment.NewLine  
                    + "Número: " + ex.Number.ToString() + " Severidad: " + ex.Class.ToString());
                // The SQL error number replaces the ErrorDeBaseDeDatos value set just above, so
                // Main returns the server's error number.
                retVal = ex.Number;
                if (ex.Number == 1225)
                {
                    Console.WriteLine();
                    Console.WriteLine("Es posible que el servicio esté detenido.");
                    Console.WriteLine("Se mandará a reiniciar el sistema operativo");
                }
            }
            return retVal;
        }


        /// <summary>
        /// Builds a batch that locates the folder of master.mdf and restores the backup into that
        /// folder through dynamic SQL.
        /// </summary>
        private static string SqlRestoreDb(string valDbName, string valDbBackupPath)
        {
            StringBuilder stb = new StringBuilder();
            stb.AppendLine("DECLARE @ruta nvarchar(256);");
            stb.AppendLine("DECLARE @nombreBD varchar(128);");
            stb.AppendLine("DECLARE @nombreEsc nvarchar(256);");
            // Quotes are doubled once for the outer literal; for O'B the variable holds O'B.
            stb.AppendLine("SET @nombreBD='" + valDbName.Replace("'", "''") + "'");
            // A second escaped copy is needed because the name is pasted inside the EXECUTE
            // string; O'B becomes O''B there.
            stb.AppendLine("SET @nombreEsc = REPLACE(@nombreBD, '''', '''''');");
            // Keeps the path up to master.mdf; for C:\Data\master.mdf the folder is C:\Data\.
            stb.AppendLine("SET @ruta = (SELECT SUBSTRING(filename, 1, CHARINDEX(N'master.mdf', LOWER(filename)) - 1)");
            stb.AppendLine("              FROM sysaltfiles");
            stb.AppendLine("              WHERE dbid= 1 AND fileid = 1);");
            // Only a database that does not yet exist is restored.
            stb.AppendLine("if db_id(@nombreBD) is null");
            stb.AppendLine("   EXECUTE ('");
            stb.AppendLine("RESTORE DATABASE ' + QUOTENAME(@nombreBD) + '");
            // Quotes are quadrupled because the path sits inside a literal within the EXECUTE
            // string: C:\A'B.bak becomes C:\A''''B.bak, then C:\A''B.bak in the dynamic text, then
            // C:\A'B.bak when that runs.
            stb.AppendLine("FROM  DISK = N''" + valDbBackupPath.Replace("'", "''''") + "''");
            stb.AppendLine("WITH  FILE = 1, ");
            // Expects the backup's logical files to be named <db>FileData and <db>Log, and moves
            // them to <folder><db>.mdf and <folder><db>.ldf.
            stb.AppendLine("MOVE N''' + @nombreEsc + 'FileData''");
            stb.AppendLine("	  TO N'''+ @ruta + @nombreEsc + '.mdf'', ");
            stb.AppendLine("MOVE N''' + @nombreEsc + 'Log''");
            stb.AppendLine("TO N'''+ @ruta + @nombreEsc + '.ldf'', ");
            // REPLACE lets the restore overwrite existing files; STATS = 10 reports progress every
            // ten percent.
            stb.AppendLine("NOUNLOAD,  REPLACE,  STATS = 10");
            stb.AppendLine("');");
            return stb.ToString();
        }


        /// <summary>
        /// Intenta abrir la conexion Sql indicada
        /// </summary>
        /// <param name="refConnection">Conexión SQL a abrir</param>
        /// <param name="valInstanceName">Instancia de base de datos</param>
        /// <returns>Cierto si la conexión pudo abrir, falso en caso contrario</returns>
        private static bool TryOpenConnection(ref SqlConnection refConnection,
            string valInstanceName)
        {
            bool retVal = false;
            try
            {
                // Counted before opening, so every attempt, including the recursive one, raises
                // the shared total.
                _NroIntentosOpenConnection++;
                refConnection.Open();
                retVal = true;
            }
            catch (SqlException exSql)
            {
                // The start-and-retry path runs only when the run's very first attempt fails with
                // 1225; any later failure rethrows to the caller.
                if (_NroIntentosOpenConnection == 1
                    && exSql.Number == 1225)
                {
                    Console.WriteLine(exSql.Message);
                    Console.WriteLine();
                    Console.WriteLine("Es posible que el servicio esté detenido, se intentará iniciar. Por favor espere....");
                    TryStartService(valInstanceName);
                    // Recursion happens at most once, since the counter is then above 1 and a
                    // second 1225 is rethrown.
                    retVal = TryOpenConnection(ref refConnection, valInstanceName);                    
                }
                else
                {
                    throw;
                }
            }
            return retVal;
        }


        private static void TryStartService(string valInstanceName)
        {
            // Builds the service name as MSSQL$ followed by the instance name.
            ServiceController ctl = new ServiceController("MSSQL$" + valInstanceName);
            // Only a stopped or stopping service is started; any other state returns at once.
            if (ctl.Status.Equals(ServiceControllerStatus.Stopped)
                | ctl.Status.Equals(ServiceControllerStatus.StopPending))
            {
                try
                {
                    Console.WriteLine("Intentando iniciar el Servicio...");
                    // WaitForStatus throws when the service is not running within 60 seconds; that
                    // failure is printed here and the retry still runs.
                    TimeSpan timeout = TimeSpan.FromSeconds(60);
                    ctl.Start();
                    ctl.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    Thread.Sleep(5000);
                }
                catch (Exception exIni)
                {
                    Console.WriteLine("Error iniciando el servicio: " + exIni.Message);
                }
            }
        }


        private static void DropDatabase(string valDbName, ref SqlConnection refConnection)
        {
            // The name check limits dropping to databases whose name contains DEMO,
            // case-sensitively.
            if (valDbName.Contains("DEMO"))
            {
                SetDBInSingleUserMode(valDbName, ref refConnection);
                // Closing brackets are doubled so the name stays inside the [ ] delimiters; a
                // failed drop is swallowed because the last argument is false.
                ExecuteQuery(ref refConnection, "DROP DATABASE [" + valDbName.Replace("]", "]]") + "]", false);
            }
        }


        /// <summary>
        /// Permite a un solo usuario acceder a la base de datos.
        /// </summary>
        /// <param name="valDbName">Nombre de la base de datos</param>
        /// <param name="refConnection">Conexión a base de datos</param>
        private static void SetDBInSingleUserMode(string valDbName, ref SqlConnection refConnection)
        {
            // Repeats the DEMO check so the method has no effect on other databases when called
            // directly.
            if (valDbName.Contains("DEMO"))
            {
                // ROLLBACK IMMEDIATE disconnects other sessions so the following DROP is not
                // blocked by them.
                ExecuteQuery(ref refConnection, "ALTER DATABASE [" + valDbName.Replace("]", "]]") + "]"
                    + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE", false);
            }            
        }


        /// <summary>
        /// Runs a statement without timeout; returns the affected-row count, or -1 when it failed
        /// and the failure was swallowed.
        /// </summary>
        private static int ExecuteQuery(ref SqlConnection refConnection, string valQuery, bool valThrowException)
        {
            int retVal = -1;
            try
            {
                SqlCommand sqlComm = new SqlCommand();
                sqlComm.CommandText = valQuery;
                Console.WriteLine("Query: {0}", sqlComm.CommandText);
                sqlComm.CommandType = CommandType.Text;
                sqlComm.CommandTimeout = 0;
                sqlComm.Connection = refConnection;
                retVal = sqlComm.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Failures of any exception type are swallowed unless the caller asks for them to
                // be rethrown.
                if (valThrowException)
                {
                    throw;
                }
            }
            return retVal;
        }


        /// <summary>
        /// Succeeds when the .bak is already in the program folder; only otherwise is the zip
        /// extracted there.
        /// </summary>
        private static bool IsReadyToCopyBackup(string valZipFileName, string valBakName, ref int refExitCode)
        {
            bool retVal = false;
            if (!FileExists(Path.Combine(AppPath(), valBakName)))
            {
                if (!Unzip(AppPath(), valZipFileName, valBakName))
                {
                    // Sets ErrorAlDescomprimir (3) on the caller's exit code, after which Main
                    // skips the copy.
                    DisplayInfo(ref refExitCode, eMountDbErrorCodes.ErrorAlDescomprimir, "No se pudieron desempaquetar los archivos en el directorio temporal\n" + AppPath());
                }
                else
                {
                    retVal = true;
                }
            }
            else
            {
                retVal = true;
            }
            return retVal;
        }


        /// <summary>
        /// Obtiene el path por default para respaldos de la instancia que se especifica.
        /// </summary>
        /// <param name="valInstanceName">Nombre de la instancia</param>
        /// <param name="valSAPwd">Password del usuario SA de la instancia</param>
        /// <returns>Path del directorio por default para respaldo</returns>
        private static string SqlBackupDir(string valInstanceName, string valSAPwd)
        {
            string retVal = string.Empty;
            try
            {
                Console.WriteLine("Estableciendo conexión al servidor de datos (1)...");
                SqlConnection sqlConnection = null;
                // A failed open raises the shared attempt counter here too, before RestoreBackup
                // makes its own attempts.
                if (OpenMasterConnection(out sqlConnection, valInstanceName, valSAPwd))
                {
                    StringBuilder stb = new StringBuilder();
                    stb.AppendLine("DECLARE @result nvarchar(4000);");
                    // Reads the BackupDirectory setting through the server's own registry access
                    // into an output variable.
                    stb.AppendLine("EXECUTE[master].dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'SOFTWARE\\Microsoft\\MSSQLServer\\MSSQLServer', N'BackupDirectory', @result output;");
                    stb.AppendLine("SELECT @result AS Valor;");
                    SqlCommand sqlCommand = new SqlCommand();
                    sqlCommand.CommandText = stb.ToString();
                    sqlCommand.CommandType = CommandType.Text;
                    sqlCommand.CommandTimeout = 0; // Sin timeout
                    sqlCommand.Connection = sqlConnection;
                    sqlCommand.ExecuteScalar(); // Esta ejecución dummy es para evitar un "premature end of data"
                    // A NULL setting converts to an empty string through DBNull's ToString.
                    object result = sqlCommand.ExecuteScalar();
                    retVal = result == null ? string.Empty : result.ToString();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }
                else
                {
                    Console.WriteLine("No se pudo abrir la conexión.");
                }
                return retVal;
            }
            catch (SqlException ex)
            {
                // The exit code is local and discarded; only the shared error field and the
                // printed message remain, and the empty path is returned.
                int exitCode = 0;
                DisplayInfo(ref exitCode, eMountDbErrorCodes.ErrorDeBaseDeDatos, ex.Message
                    + Environment.NewLine
                    + "Número: " + ex.Number.ToString() + " Severidad: " + ex.Class.ToString());
                if (ex.Number == 1225)
                {
                    Console.WriteLine();
                    Console.WriteLine("Es posible que el servicio esté detenido.");
                }
            }
            return retVal;
        }


        private static string AppAssemblyVersion()
        {
            string retVal = "";
            try
            {
                // Called from Main in this assembly, so this is the program's own version; any
                // failure leaves the header with an empty version.
                retVal = System.Reflection.Assembly.GetCallingAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
            }
            return retVal;
        }


        /// <summary>
        /// Intenta abrir la conexión a la base de datos 'master' de SQL
        /// </summary>
        /// <param name="outConnection">Salida de la conexión</param>
        /// <param name="valInstanceName">Instancia de base de datos</param>
        /// <param name="valSAPwd">Password del usuario 'SA'</param>
        private static bool OpenMasterConnection(out SqlConnection outConnection
            , string valInstanceName
            , string valSAPwd)
        {
            bool retVal = false;
            // Connects to master of the named instance on the local machine, once with SA and the
            // given password, once with Windows authentication.
            string useridConnString = "Data Source=(local)\\" + valInstanceName + ";Initial Catalog=master"
                                   + ";Persist Security Info=True;User ID=SA;Password=" + valSAPwd + ";";
            string trustedConnString = "Data Source=(local)\\" + valInstanceName + ";Initial Catalog=master"
                                   + ";Trusted_Connection=True;";
            outConnection = new SqlConnection(useridConnString);
            try
            {
                retVal = TryOpenConnection(ref outConnection, valInstanceName);
            }
            catch (SqlException ex)
            {
                // Only a login failure switches to Windows authentication; other errors, including
                // 1225 on a later attempt, go to the caller.
                if (ex.Message.Contains("Login failed for user")
                    || (ex.Number == 18456 && ex.Class == 14))
                {
                    outConnection = new SqlConnection(trustedConnString);
                    // The second attempt also goes through TryOpenConnection, so it increments the
                    // counter and can make exit code 17 on an otherwise successful run.
                    retVal = TryOpenConnection(ref outConnection, valInstanceName);
                }
                else
                {
                    throw;
                }
            }
            return retVal;
        }


    }
}
