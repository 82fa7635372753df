// Stand-in for the Windows OLE DB provider (System.Data.OleDb), which Mono does not implement.
// It holds only what Program.cs calls and hands the work on to Mono.Data.Sqlite, so the
// connection string's Data Source names a SQLite file; '?' parameters bind by position.
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal readonly SqliteConnection Connection;

        public OleDbConnection(string connectionString)
        {
            Connection = new SqliteConnection(connectionString);
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }
    }

    public class OleDbDataAdapter
    {
        public SqliteCommand SelectCommand { get; }

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            SelectCommand = new SqliteCommand(selectCommandText, selectConnection.Connection);
        }

        public int Fill(DataSet dataSet)
        {
            return new SqliteDataAdapter(SelectCommand).Fill(dataSet);
        }
    }
}
