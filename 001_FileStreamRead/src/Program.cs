/*
 * Reads the FILESTREAM Photo of one row from employees2 and prints its bytes to the console. A
 * transaction is opened first, the query returns the file path and transaction token, and a
 * SqlFileStream built from both streams the data before the commit.
 */
using System;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Data.SqlTypes;

namespace FileStreamRead
{
    class Program
    {
        static void Main(string[] args)
        {
            String conn = ConfigurationManager.ConnectionStrings["Northwind"].ConnectionString;

            using (var cn = new SqlConnection(conn))
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand("", cn);
                // GET_FILESTREAM_TRANSACTION_CONTEXT returns NULL outside a transaction, and
                // SqlFileStream needs its token.
                SqlTransaction tran = cn.BeginTransaction(IsolationLevel.ReadCommitted);
                cmd.Transaction = tran;

                cmd.CommandText = "select Top(1) Photo.PathName(), GET_FILESTREAM_TRANSACTION_CONTEXT () from employees2";

                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        String PhotoPath = rdr.GetString(0);
                        byte[] TransactContext = rdr.GetSqlBytes(1).Buffer;

                        using (Stream PhotoStream = new SqlFileStream(PhotoPath, TransactContext, FileAccess.Read, FileOptions.SequentialScan, 0))
                        {
                            for (long i = 0; i < PhotoStream.Length; i++)
                            {
                                // ReadByte returns an int from 0 to 255, printed as decimal with
                                // no separator, so bytes 255 and 0 print as "2550".
                                Console.Write(PhotoStream.ReadByte());
                            }
                            PhotoStream.Close();
                        }
                    }
                }
                // Commit runs only after the stream is disposed, because the FILESTREAM handle is
                // bound to this transaction.
                tran.Commit();
            }
        }
    }
}
