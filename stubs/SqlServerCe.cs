// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which runs only on Windows.
// Every call is handed on to SQLite through Microsoft.Data.Sqlite, so the database file is a SQLite file.
// Only the members that UpgradeAssistant calls are here.
using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Maps SQL Server Compact calls onto Microsoft.Data.Sqlite objects, and turns a
    /// SqliteException from Open, ExecuteScalar or ExecuteNonQuery into a SqlCeException. Unlike
    /// SQL Server Compact, setting Connection to null throws here, because the setter reads Inner
    /// from the value. Add returns a SqliteParameter rather than a SqlCeParameter.
    /// </summary>
    public class SqlCeException : Exception
    {
        public SqlCeException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public SqlCeConnection(string connectionString)
        {
            Inner = new SqliteConnection(connectionString);
        }

        public void Open()
        {
            try
            {
                Inner.Open();
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class SqlCeParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        // SQLite types a value by what it holds, so the declared type is not passed on.
        public SqliteParameter Add(string parameterName, SqlDbType dbType)
        {
            return parameters.Add(new SqliteParameter(parameterName, DBNull.Value));
        }

        public SqliteParameter this[string parameterName]
        {
            get { return parameters[parameterName]; }
        }
    }

    public class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlCeConnection connection;

        public SqlCeCommand()
        {
            Parameters = new SqlCeParameterCollection(inner.Parameters);
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
            : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public SqlCeConnection Connection
        {
            get { return connection; }
            set
            {
                connection = value;
                inner.Connection = value.Inner;
            }
        }

        public string CommandText
        {
            get { return inner.CommandText; }
            set { inner.CommandText = value; }
        }

        public CommandType CommandType
        {
            get { return inner.CommandType; }
            set { inner.CommandType = value; }
        }

        public SqlCeParameterCollection Parameters { get; private set; }

        public object ExecuteScalar()
        {
            try
            {
                return inner.ExecuteScalar();
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        public int ExecuteNonQuery()
        {
            try
            {
                return inner.ExecuteNonQuery();
            }
            catch (SqliteException ex)
            {
                throw new SqlCeException(ex.Message, ex);
            }
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }
}
