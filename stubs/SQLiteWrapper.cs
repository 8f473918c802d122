// Stand-in for the agent's SQLite wrapper (not served by any registry): a database manager on
// <folder>/<name>.sqlite that hands each call on to sqlite-net-pcl.
using System.Collections.Generic;
using System.IO;
using SQLite;
using Torritix.Remediation.SQLiteWrapper.Interfaces;

namespace Torritix.Remediation.SQLiteWrapper.Interfaces
{
    public interface ISQLiteDbMgrFactory
    {
        ISQLiteDbMgr CreateInstance(string folder, string name);
    }

    public interface ISQLiteDbMgr
    {
        bool IntegrityCheck();
        void CloseDb();
        void CreateTable<T>() where T : new();
        List<SQLiteConnection.ColumnInfo> GetTableInfo(string tableName);
        bool UpdateOrInsert<T>(T item);
        TableQuery<T> Table<T>() where T : new();
        int DeleteAll<T>();
    }
}

namespace Torritix.Remediation.SQLiteWrapper.Implementations
{
    public class SQLiteDbMgrFactory : ISQLiteDbMgrFactory
    {
        public ISQLiteDbMgr CreateInstance(string folder, string name)
        {
            return new SQLiteDbMgr(Path.Combine(folder, name + ".sqlite"));
        }
    }

    public sealed class SQLiteDbMgr : ISQLiteDbMgr
    {
        private readonly SQLiteConnection _connection;

        public SQLiteDbMgr(string path)
        {
            _connection = new SQLiteConnection(path);
        }

        /// <summary>
        /// False when SQLite finds damage, or when the file is no database at all.
        /// </summary>
        public bool IntegrityCheck()
        {
            try
            {
                return _connection.ExecuteScalar<string>("PRAGMA integrity_check") == "ok";
            }
            catch (SQLiteException)
            {
                return false;
            }
        }

        public void CloseDb() => _connection.Close();

        public void CreateTable<T>() where T : new() => _connection.CreateTable<T>();

        public List<SQLiteConnection.ColumnInfo> GetTableInfo(string tableName) => _connection.GetTableInfo(tableName);

        public bool UpdateOrInsert<T>(T item)
        {
            try
            {
                return _connection.InsertOrReplace(item) > 0;
            }
            catch (SQLiteException)
            {
                return false;
            }
        }

        public TableQuery<T> Table<T>() where T : new() => _connection.Table<T>();

        public int DeleteAll<T>() => _connection.DeleteAll<T>();
    }
}
