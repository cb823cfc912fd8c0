using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data.SQLite;
using System.Data;

namespace Selrinor
{
    /// <summary>
    /// This class is *not* thread safe.
    /// </summary>
    public class ArqDatabase : IDisposable
    {

        /// <summary>
        /// Logger named after the declaring type, shared by all instances and by PreparedUpdate.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private SQLiteConnection _dbConnection;
        /// <summary>
        /// _lastErrorCode and _lastErrorMessage hold the most recent failure; no successful call
        /// resets them, so LastError can still describe an earlier failure after later calls
        /// succeed.
        /// </summary>
        private int _lastErrorCode;
        private string _lastErrorMessage;
        /// <summary>
        /// Converted path kept after Init for the open and dispose log lines.
        /// </summary>
        private string _windowsDBPath;
/// <summary>
/// The only way to get an instance, since the constructor is private; returns null when Init fails,
/// leaving error as Init or its callees set it.
/// </summary>
public static ArqDatabase NewArqDatabase(string theDBPath, ref FError error)
        {
            ArqDatabase arqDatabase = new ArqDatabase();
            if (!arqDatabase.Init(theDBPath, ref error))
            {
                return null;
            }
            return arqDatabase;
        }

        public static String GetErrorDomain()
        {
            return "ArqDatabaseErrorDomain";
        }


        /// <summary>
        /// theTableName is bound unchanged against the lowercased stored name, so only a lowercase
        /// argument can match: 'items' finds a table created as Items, but 'Items' finds nothing. A
        /// failed query returns false like a missing table, though LastError still records the
        /// failure.
        /// </summary>
        public bool TableExists(string theTableName)
        {
            List<Object> dbArgs = new List<object>();
            dbArgs.Add(theTableName);
            using (ArqResultSet rs = ExecuteQuery("select [sql] from sqlite_master where [type] = 'table' and lower(name) = ?", dbArgs))
            {
                if (rs == null)
                {
                    return false;
                }
                return rs.Next();
            }
        }

        public bool TableColumnExists(String theTableName, String theColumnName)
        {
            string lowerTableName = theTableName.ToLower();
            string lowerColumnName = theColumnName.ToLower();
            using (ArqResultSet rs = ExecuteQuery("pragma table_info('" + lowerTableName.Replace("'", "''") + "')"))
            {
                while (rs != null && rs.Next())
                {
                    String name = rs.GetStringForColumn("name");
                    if (name.ToLower().Equals(lowerColumnName))
                    {
                        return true;
                    }
                }

            }
            return false;
        }



        /// <summary>
        /// Both convenience overloads funnel into the list form. The single-argument overload wraps
        /// theArg in a list, so a null object variable binds one NULL parameter; a literal null
        /// resolves to the list overload instead.
        /// </summary>
        public bool ExecuteUpdate(string theStmt)
        {
            return ExecuteUpdate(theStmt, new List<object>());
        }

        public bool ExecuteUpdate(string theStmt, Object theArg)
        {
            List<object> args = new List<object>();
            args.Add(theArg);
            return ExecuteUpdate(theStmt, args);
        }

        public bool ExecuteUpdate(string theStmt, List<Object> theArgs)
        {
            try
            {
                using (SQLiteCommand cmd = _dbConnection.CreateCommand())
                {
                    cmd.CommandText = theStmt;
                    // An unsupported argument type returns false here; AddArgsToCommand has
                    // already recorded the error, and the command is disposed without running.
                    if (!AddArgsToCommand(theArgs, cmd))
                    {
                        return false;
                    }
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (SQLiteException ex)
            {
                // SQLite failures keep the provider's error code; any other exception is recorded
                // with code -1.
                log.Debug(@"SQLite exception executing '" + theStmt + @"': " + ex.ToString());
                _lastErrorCode = ex.ErrorCode;
                _lastErrorMessage = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                log.Error(@"exception executing '" + theStmt + @"': " + ex.ToString());
                log.Debug(@"exception in ExecuteUpdate: " + ex.Message + @"; " + ex.StackTrace);
                _lastErrorCode = -1;
                _lastErrorMessage = ex.Message;
                return false;
            }
        }


        public ArqResultSet ExecuteQuery(string theQuery)
        {
            return ExecuteQuery(theQuery, new List<object>());
        }

        /// <summary>
        /// The returned result set owns the open reader, so the caller must dispose it; null means
        /// failure, with the code and message in LastError. Unlike ExecuteUpdate, a SQLite failure
        /// here is recorded but not logged.
        /// </summary>
        public ArqResultSet ExecuteQuery(string theQuery, List<Object> args)
        {
            try
            {
                using (SQLiteCommand cmd = _dbConnection.CreateCommand())
                {
                    cmd.CommandText = theQuery;
                    if (!AddArgsToCommand(args, cmd))
                    {
                        return null;
                    }
                    return new ArqResultSet(cmd.ExecuteReader());
                }
            }
            catch (SQLiteException ex)
            {
                _lastErrorCode = ex.ErrorCode;
                _lastErrorMessage = ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                log.Error(@"exception executing '" + theQuery + @"': " + ex.ToString());
                log.Debug(@"exception in ExecuteQuery: " + ex.Message + @"; " + ex.StackTrace);
                _lastErrorCode = -1;
                _lastErrorMessage = ex.Message;
                return null;
            }
        }


        /// <summary>
        /// Cancels work running on this connection; the error fields are left as they are.
        /// </summary>
        public void Interrupt()
        {
            _dbConnection.Cancel();
        }


        /// <summary>
        /// Returns a raw transaction that the caller must commit or roll back and dispose; an
        /// exception from beginning it is not caught here, unlike DoInTransaction.
        /// </summary>
        public SQLiteTransaction BeginTransaction()
        {
            return _dbConnection.BeginTransaction();
        }

        /// <summary>
        /// Runs theAction in a transaction on this connection, committing unless it sets rollback.
        /// Returns false with LastError set only when the transaction cannot begin, commit or roll
        /// back; a body that fails without setting rollback still commits what it did.
        /// </summary>
        public bool DoInTransaction(ArqDatabaseQueue.TransactionAction theAction)
        {
            SQLiteTransaction transaction;
            try
            {
                transaction = _dbConnection.BeginTransaction();
            }
            catch (SQLiteException ex)
            {
                _lastErrorCode = ex.ErrorCode;
                _lastErrorMessage = ex.Message;
                return false;
            }
            using (transaction)
            {
                bool rollback = false;
                // Exceptions thrown by theAction are not caught; they leave through the using
                // block, which disposes the transaction without committing it.
                theAction(this, ref rollback);
                try
                {
                    if (rollback)
                    {
                        transaction.Rollback();
                    }
                    else
                    {
                        transaction.Commit();
                    }
                }
                catch (SQLiteException ex)
                {
                    _lastErrorCode = ex.ErrorCode;
                    _lastErrorMessage = ex.Message;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A statement run many times with different values (BindValues, ExecuteStep, Reset).
        /// Failures are recorded on this database, so LastError() reports them.
        /// </summary>
        public PreparedUpdate PrepareUpdate(string theStmt)
        {
            // The command is created and handed to PreparedUpdate, which then owns it; nothing
            // runs yet, so errors in the statement text surface only at the first ExecuteStep.
            try
            {
                SQLiteCommand cmd = _dbConnection.CreateCommand();
                cmd.CommandText = theStmt;
                return new PreparedUpdate(this, cmd);
            }
            catch (Exception ex)
            {
                log.Error(@"exception preparing '" + theStmt + @"': " + ex.ToString());
                _lastErrorCode = -1;
                _lastErrorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Keeps a back-reference to its ArqDatabase only so failures land in that database's error
        /// fields; the command lives until Dispose.
        /// </summary>
        public class PreparedUpdate : IDisposable
        {
            private readonly ArqDatabase _db;
            private SQLiteCommand _cmd;

            internal PreparedUpdate(ArqDatabase theDB, SQLiteCommand theCommand)
            {
                _db = theDB;
                _cmd = theCommand;
            }

            public bool BindValues(List<Object> theValues)
            {
                // Clearing first makes each bind replace the previous row's values instead of
                // appending to them; on a rejected type, the values before it stay bound.
                _cmd.Parameters.Clear();
                return _db.AddArgsToCommand(theValues, _cmd);
            }

            public bool ExecuteStep()
            {
                try
                {
                    _cmd.ExecuteNonQuery();
                    return true;
                }
                catch (SQLiteException ex)
                {
                    log.Debug(@"SQLite exception executing '" + _cmd.CommandText + @"': " + ex.ToString());
                    _db._lastErrorCode = ex.ErrorCode;
                    _db._lastErrorMessage = ex.Message;
                    return false;
                }
                catch (Exception ex)
                {
                    log.Error(@"exception executing '" + _cmd.CommandText + @"': " + ex.ToString());
                    _db._lastErrorCode = -1;
                    _db._lastErrorMessage = ex.Message;
                    return false;
                }
            }

            /// <summary>
            /// Removes bound values only; the command text stays, so the next BindValues reuses it.
            /// </summary>
            public void Reset()
            {
                _cmd.Parameters.Clear();
            }

            public void Dispose()
            {
                if (_cmd != null)
                {
                    _cmd.Dispose();
                    _cmd = null;
                }
            }
        }


        /// <summary>
        /// Builds a new FError from the stored fields on each call; before any failure the code is
        /// 0 and the message null.
        /// </summary>
        public FError LastError()
        {
            return new FError(GetErrorDomain(), _lastErrorCode, _lastErrorMessage);
        }

        public Int64 LastInsertRowId
        {
            get
            {
                return _dbConnection.LastInsertRowId;
            }
        }


        /// <summary>
        /// Rows changed by the most recent statement on this connection, as the provider reports
        /// it.
        /// </summary>
        public int Changes
        {
            get
            {
                return _dbConnection.Changes;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ArqDatabase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only an explicit Dispose closes the connection, and a second call finds it null and
        /// skips closing. The finalizer path skips closing too, but every path clears all
        /// connection pools in the process.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_dbConnection != null)
                {
                    _dbConnection.Close();
                    _dbConnection.Dispose();
                    log.Debug(@"disposed of sqlite db " + _windowsDBPath);
                    _dbConnection = null;
                }
            }
            SQLiteConnection.ClearAllPools();
        }

        private ArqDatabase()
        {
        }


        private bool Init(string theDBPath, ref FError error)
        {
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(theDBPath, ref error))
            {
                return false;
            }

            _windowsDBPath = Strings.GetWindowsPath(theDBPath, ref error);
            if (_windowsDBPath == null)
            {
                return false;
            }

            try
            {
                _dbConnection = new SQLiteConnection(@"Data Source=" + _windowsDBPath + ";Version=3;");
                _dbConnection.Open();
                log.Debug(@"opened sqlite db " + _windowsDBPath);

                // Try WAL mode, hopefully avoid "database is locked" / SQLITE_BUSY
                using (ArqResultSet rs = ExecuteQuery(@"PRAGMA journal_mode=WAL"))
                {
                    string journalMode = (rs != null && rs.Next()) ? rs.GetStringForColumnIndex(0) : "<unknown>";
                    log.Info(@"sqlite journal_mode=" + journalMode + @" for " + _windowsDBPath);
                }
                // Keep the WAL file in check
                using (ArqResultSet rs = ExecuteQuery(@"PRAGMA journal_size_limit = 33554432"))
                {
                    // journal_size_limit is in bytes, 33554432 being 32 MiB; the returned row is
                    // stepped over and discarded.
                    if (rs != null && rs.Next())
                    {}
                }
            }
            catch (SQLiteException exc)
            {
                log.Debug(@"SQLite exception in ArqDatabase.Open: " + exc.Message + @"; " + exc.StackTrace);
                error = new FError(GetErrorDomain(), exc.ErrorCode, exc.Message);
                return false;
            }
            catch (Exception exc)
            {
                log.Debug(@"exception in ArqDatabase.Open: " + exc.Message + @"; " + exc.StackTrace);
                error = new FError(GetErrorDomain(), -1, exc.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Binds each value as an unnamed parameter in list order, matching ? placeholders left to
        /// right. Types are tested exactly: a boxed float is not a double, and a byte[] or decimal
        /// matches nothing, so each fails with Unexpected argument and code -1, leaving earlier
        /// parameters on the command. An empty list binds nothing and returns true.
        /// </summary>
        private bool AddArgsToCommand(List<Object> args, SQLiteCommand cmd)
        {
            foreach (Object arg in args)
            {
                SQLiteParameter param = null;
                if (arg is DateTime)
                {
                    param = new SQLiteParameter(DbType.DateTime, arg);
                }
                else if (arg is short)
                {
                    param = new SQLiteParameter(DbType.Int16, arg);
                }
                else if (arg is int)
                {
                    param = new SQLiteParameter(DbType.Int32, arg);
                }
                else if (arg is long)
                {
                    param = new SQLiteParameter(DbType.Int64, arg);
                }
                else if (arg is uint)
                {
                    param = new SQLiteParameter(DbType.UInt32, arg);
                }
                else if (arg is ulong)
                {
                    param = new SQLiteParameter(DbType.UInt64, arg);
                }
                else if (arg is bool)
                {
                    param = new SQLiteParameter(DbType.Boolean, arg);
                }
                else if (arg is string)
                {
                    param = new SQLiteParameter(DbType.String, arg);
                }
                else if (arg is double)
                {
                    param = new SQLiteParameter(DbType.Double, arg);
                }
                else if (arg == null)
                {
                    // Null gets an untyped parameter whose value is null.
                    param = new SQLiteParameter();
                    param.Value = null;
                }
                else
                {
                    _lastErrorCode = -1;
                    _lastErrorMessage = "Unexpected argument";
                    return false;
                }
                cmd.Parameters.Add(param);
            }
            return true;
        }
    }
}
