using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Configuration;
using System.IO;

namespace FileStreamInsert
{
    /// <summary>
    /// Any exception before Commit leaves the transaction uncommitted, so the row and its file are
    /// not kept.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {        
            // Throws if the "FileStreamDB" entry is missing from the config file.
            string connectionString = ConfigurationManager.ConnectionStrings["FileStreamDB"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // Start a local transaction
                SqlTransaction sqlTran = conn.BeginTransaction(IsolationLevel.ReadCommitted);
                
                // The empty varbinary cast is needed so the row gets a FILESTREAM file; a NULL
                // Resume would have no file, and PathName() would return NULL. The OUTPUT clause
                // hands back the path and the transaction context in one round trip.
                string sql = @"
                    INSERT INTO dbo.student
                    OUTPUT Inserted.Resume.PathName(), GET_FILESTREAM_TRANSACTION_CONTEXT()
                    VALUES (newid (), 'Mary', CAST ('' as varbinary(max)))";
                
                SqlCommand cmd = new SqlCommand(sql, conn);

                // Enlist a command in the current transaction 
                cmd.Transaction = sqlTran;

                // Execute the command
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // The single-row INSERT returns exactly one row; Read() is called before any
                    // Get method, which would otherwise throw.
                    reader.Read();
                    string filePath = reader.GetString(0);
                    
                    // Get the transaction context
                    byte[] transactionContext = reader.GetSqlBytes(1).Buffer;

                    // Create the SqlFileStream
                    using (Stream fstream = new SqlFileStream(filePath,
                        transactionContext, FileAccess.Write, FileOptions.None,
                        0))
                    {
                        byte[] content = new byte[4096];
                        // you should read the contents from your local resume file; however for 
                        // this demo purpose, we insert "Resume" string to filestream
                        // of the varbinary(max) column "Resume"
                        content = System.Text.Encoding.ASCII.GetBytes("Resume");
                        // Writes only the six ASCII bytes of "Resume", not the 4096-byte buffer.
                        fstream.Write(content, 0, 6);
                        fstream.Close();
                    }
                }    
                // Commit the SqlTransaction
                sqlTran.Commit();


            }
                 
        }
    }
}
