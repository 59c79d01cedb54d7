// Stand-in for System.Data.OleDb: Access's OLE DB provider works on Windows only, so this hands on
// to Microsoft.Data.Sqlite, and a SQLite file takes the place of the .mdb. Called members only.
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal readonly SqliteConnection Inner;

        /// <summary>
        /// Takes the file that Data Source names; the provider and the other keys are the Access
        /// provider's and are passed over.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
            var keys = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = (string)keys["Data Source"] }.ToString());
        }

        public ConnectionState State => Inner.State;

        public void Open() => Inner.Open();

        public void Close() => Inner.Close();
    }

    public class OleDbParameterCollection
    {
        internal readonly List<object> Values = new List<object>();

        public void AddWithValue(string parameterName, object value) => Values.Add(value ?? DBNull.Value);
    }

    public class OleDbCommand
    {
        public OleDbCommand()
        {
        }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public OleDbConnection Connection { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        /// <summary>
        /// As the provider does, parameters are bound by position: each @name in the text takes the
        /// next value added, whatever name it was added under.
        /// </summary>
        internal SqliteCommand Build()
        {
            var command = Connection.Inner.CreateCommand();
            var count = 0;
            command.CommandText = Regex.Replace(CommandText, @"@\w+", m => "@p" + count++);
            for (var i = 0; i < count; i++)
                command.Parameters.AddWithValue("@p" + i, Parameters.Values[i]);
            return command;
        }

        /// <summary>
        /// An integer comes back as Int32, as the provider gives Access's Count(*) and number fields.
        /// </summary>
        public object ExecuteScalar()
        {
            var value = Build().ExecuteScalar();
            return value is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : value;
        }

        public OleDbDataReader ExecuteReader() => new OleDbDataReader(Build().ExecuteReader());

        public int ExecuteNonQuery() => Build().ExecuteNonQuery();
    }

    public class OleDbDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool HasRows => reader.HasRows;

        public object this[int ordinal] => reader[ordinal];

        public bool Read() => reader.Read();

        public void Close() => reader.Close();

        public void Dispose() => reader.Dispose();
    }

    public class OleDbDataAdapter
    {
        private readonly OleDbCommand command;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            command = selectCommand;
        }

        /// <summary>Adds the command's rows to the data set as the table srcTable.</summary>
        public int Fill(DataSet dataSet, string srcTable)
        {
            var table = new DataTable(srcTable);
            using (var reader = command.Build().ExecuteReader())
                table.Load(reader);
            dataSet.Tables.Add(table);
            return table.Rows.Count;
        }
    }
}
