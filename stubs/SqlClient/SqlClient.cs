// Stand-in for SQL Server with FILESTREAM, its client classes and SqlFileStream. Data Source is a
// folder, Initial Catalog a database folder in it, a table a folder in that, a row a folder in the
// table's, and a FILESTREAM value the row folder's file named by its column.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal readonly string Database;
        private SqlTransaction transaction;

        public SqlConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Database = Path.Combine((string)builder["Data Source"], (string)builder["Initial Catalog"]);
        }

        public void Open()
        {
            if (!Directory.Exists(Database))
            {
                throw new InvalidOperationException("Cannot open database \"" + Database + "\".");
            }
        }

        public SqlTransaction BeginTransaction(IsolationLevel iso)
        {
            transaction = new SqlTransaction();
            return transaction;
        }

        public void Dispose()
        {
            // A transaction that was not committed keeps none of the rows it inserted.
            transaction?.Inserted.ForEach(row => Directory.Delete(row, true));
        }
    }

    public class SqlTransaction
    {
        internal readonly Guid Id = Guid.NewGuid();
        internal readonly List<string> Inserted = new List<string>();

        public void Commit()
        {
            Inserted.Clear();
        }
    }

    public class SqlCommand
    {
        private readonly SqlConnection connection;

        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        public string CommandText { get; set; }

        public SqlTransaction Transaction { get; set; }

        public SqlDataReader ExecuteReader()
        {
            // SELECT TOP(n) <column>.PathName(), ... FROM <table>, or
            // INSERT INTO <table> OUTPUT Inserted.<column>.PathName(), ... VALUES (...)
            Match match = Regex.Match(CommandText,
                @"top\s*\((?<n>\d+)\)\s*(?<column>\w+)\.PathName.*\sfrom\s+(?<table>[\w.]+)|into\s+(?<table>[\w.]+).*inserted\.(?<column>\w+)\.PathName.*values\s*(?<values>\(.*\))",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string table = match.Groups["table"].Value;
            string column = match.Groups["column"].Value;
            string folder = Path.Combine(connection.Database, Regex.Replace(table, @"^dbo\.", ""));
            if (!Directory.Exists(folder))
            {
                throw new InvalidOperationException("Invalid object name '" + table + "'.");
            }

            IEnumerable<string> rows;
            if (match.Groups["n"].Success)
            {
                rows = Directory.GetDirectories(folder).OrderBy(row => row, StringComparer.Ordinal)
                    .Take(int.Parse(match.Groups["n"].Value));
            }
            else
            {
                // The new row gets its newid() as its folder name, the VALUES list as written, and
                // an empty file for the FILESTREAM column.
                string row = Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString())).FullName;
                Transaction.Inserted.Add(row);
                File.WriteAllText(Path.Combine(row, "values"), match.Groups["values"].Value);
                File.WriteAllBytes(Path.Combine(row, column), new byte[0]);
                rows = new[] { row };
            }
            byte[] context = Transaction.Id.ToByteArray();
            return new SqlDataReader(rows.Select(row => new object[] { Path.GetFullPath(Path.Combine(row, column)), context }).ToList());
        }
    }

    public class SqlDataReader : IDisposable
    {
        private readonly List<object[]> rows;
        private int current = -1;

        internal SqlDataReader(List<object[]> rows)
        {
            this.rows = rows;
        }

        public bool Read()
        {
            current++;
            return current < rows.Count;
        }

        public string GetString(int i)
        {
            return (string)GetValue(i);
        }

        public object GetValue(int i)
        {
            return rows[current][i];
        }

        public SqlBytes GetSqlBytes(int i)
        {
            return new SqlBytes((byte[])GetValue(i));
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Data.SqlTypes
{
    public class SqlFileStream : FileStream
    {
        // Opened for Write, the stream replaces the file's content with what is written.
        public SqlFileStream(string path, byte[] transactionContext, FileAccess access, FileOptions options, long allocationSize)
            : base(path, access == FileAccess.Write ? FileMode.Truncate : FileMode.Open, access, FileShare.Read, 4096, options)
        {
        }
    }
}
