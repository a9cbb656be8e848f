/*
 * Base for repositories over one SQLite file under the user's Documents folder. Every operation
 * opens a fresh connection from SimpleDbConnection, runs one Dapper call and disposes the
 * connection. The first connection request creates the folder, the file and the Order table under
 * a lock. Static fields in a generic class exist once per closed type, so each T repeats that
 * step, which only re-runs CREATE TABLE IF NOT EXISTS. T only types the entity that Save and
 * Update take.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Dapper;

namespace LorroNo.Repo
{
    /// <summary>
    /// SQLite 仓库基类。数据库文件在 我的文档\LorroNo\LorroNo.db（与 sys.ini 同目录），
    /// 第一次连接时建库并建立订单表 "Order"。
    /// </summary>
    public class SQLiteBaseRepository<T>
    {
        private static readonly object SchemaLock = new object();
        private static bool _schemaCreated;

        public static string DbFile
        {
            // SpecialFolder.Personal is the Documents folder on Windows.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "LorroNo", "LorroNo.db"); }
        }

        public static SQLiteConnection SimpleDbConnection()
        {
            lock (SchemaLock)
            {
                // The flag is set only after the CREATE statement succeeds, so an exception leaves
                // it false and the next call tries again.
                if (!_schemaCreated)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(DbFile));
                    using (var conn = new SQLiteConnection("Data Source=" + DbFile))
                    {
                        conn.Open();
                        conn.Execute(@"
                            CREATE TABLE IF NOT EXISTS ""Order"" (
                                ""ID"" INTEGER PRIMARY KEY AUTOINCREMENT,
                                ""TaskId"" TEXT,
                                ""OrderId"" TEXT,
                                ""FileId"" INTEGER DEFAULT 0,
                                ""FileName"" TEXT,
                                ""FileUrl"" TEXT,
                                ""PrinterIndex"" TEXT,
                                ""PrinterName"" TEXT,
                                ""PaperSizeKind"" TEXT,
                                ""Copies"" INTEGER DEFAULT 0,
                                ""Color"" INTEGER DEFAULT 0,
                                ""Duplex"" INTEGER DEFAULT 0,
                                ""Status"" INTEGER DEFAULT 0,
                                ""PageNum"" INTEGER DEFAULT 0,
                                ""CreateTime"" TEXT
                            );");
                    }
                    _schemaCreated = true;
                }
            }
            // The connection is returned unopened, and every caller here opens and disposes it.
            return new SQLiteConnection("Data Source=" + DbFile);
        }

        /// <summary>执行不返回结果的 SQL</summary>
        public static void Run(string sql)
        {
            Execute(sql, null);
        }

        /// <summary>表中是否已有该字段</summary>
        public static bool isExistField(string field, string table)
        {
            using (var conn = SimpleDbConnection())
            {
                conn.Open();
                return conn.Query<string>("SELECT name FROM pragma_table_info(@table)", new { table })
                    .Contains(field, StringComparer.OrdinalIgnoreCase);
            }
        }

        public IEnumerable<TM> Get<TM>(string sql, object param = null)
        {
            using (var conn = SimpleDbConnection())
            {
                conn.Open();
                // Dapper's Query buffers by default, so the rows are already read into memory when
                // the connection is disposed on return.
                return conn.Query<TM>(sql, param);
            }
        }

        /// <summary>以实体为参数执行插入，返回影响的行数</summary>
        public int Save(T entity, string sql)
        {
            // Dapper binds each @Name placeholder to the entity property with the same name.
            return Execute(sql, entity);
        }

        /// <summary>以实体为参数执行更新，返回影响的行数</summary>
        public int Update(T entity, string sql)
        {
            return Execute(sql, entity);
        }

        public TR ExecuteScalar<TR>(string sql)
        {
            using (var conn = SimpleDbConnection())
            {
                conn.Open();
                return conn.ExecuteScalar<TR>(sql);
            }
        }

        public int Count(string sql, object param = null)
        {
            using (var conn = SimpleDbConnection())
            {
                conn.Open();
                return conn.ExecuteScalar<int>(sql, param);
            }
        }

        /// <summary>
        /// This is shared by Run, Save and Update. It returns the affected-row count that Dapper
        /// reports.
        /// </summary>
        private static int Execute(string sql, object param)
        {
            using (var conn = SimpleDbConnection())
            {
                conn.Open();
                return conn.Execute(sql, param);
            }
        }
    }
}
