/*
 * Reads object definitions and metadata from a SQL Server database and turns them into name lists,
 * column descriptions and re-runnable script text. GetConnection opens the connection that every
 * other query method takes and leaves open, so the caller owns and closes it. The list methods
 * return names from sysobjects or sp_databases. GetSproc and GetFunction then fetch one definition
 * each through sp_helptext, normalise its line endings and put a drop-if-exists block in front.
 * GetSproc also appends permission statements built from GetObjectPermissions. Each query method
 * closes its own reader before returning, so calls can follow one another on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace ScriptDatabase
{
    public class DBInfo
    {
        /// <summary>
        /// Format template in which {0} is the procedure name and appears twice, in the existence
        /// check and in the drop. The trailing GO ends the batch, so a CREATE that follows it
        /// starts a batch of its own.
        /// </summary>
        public const string DELETETEXT =
            @"if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[{0}]')
 and OBJECTPROPERTY(id, N'IsProcedure') = 1)
   drop procedure [dbo].[{0}]

GO

";
        /// <summary>
        /// Same pattern as DELETETEXT, but it matches inline, scalar and table-valued functions and
        /// issues DROP FUNCTION. GetFunction uses it.
        /// </summary>
        public const string DELETETEXTFUNC =
            @"if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[{0}]')
 and (OBJECTPROPERTY(id, N'IsInlineFunction') = 1 OR OBJECTPROPERTY(id, N'IsScalarFunction') = 1 OR OBJECTPROPERTY(id, N'IsTableFunction') = 1))
   drop function [dbo].[{0}]

GO

";
        
        /// <summary>
        /// Doubles each single quote so the value can sit inside a T-SQL string literal; for
        /// example, it's becomes it''s. Calling Replace on a null string throws
        /// NullReferenceException, unlike dbSanitize.
        /// </summary>
        public static String Sanitize(string s)
        {
            return s.Replace("'", "''");
        }

        /// <summary>
        /// One row returned by GetObjectPermissions. Every field starts as an empty string, not
        /// null.
        /// </summary>
        public class DBOjectPermissions
        {
            
            public string PermissionName = "";
            public string StateDesc = "";
            public string ObjectName = "";
            public string UserName = "";
        }

        /// <summary>
        /// Reads the permission rows stored for one object, joined to the user or role they apply
        /// to. The CASE expressions turn the numeric action and protect-type codes into keyword
        /// text: protect types 204 and 205 become GRANT and all others become DENY. The name is
        /// matched through a parameter, and a null name is sent as DBNull.
        /// </summary>
        public static List<DBOjectPermissions>
            GetObjectPermissions(SqlConnection connection, string ObjectName)
        {
            SqlDataReader reader = null;
            List<DBOjectPermissions> list = new List<DBOjectPermissions>();
            
            try
            {
                string sql =
                @"SELECT 
CASE WHEN p.ACTION = 26 THEN 'REFERENCES'
WHEN p.ACTION = 178 THEN 'CREATE FUNCTION'
WHEN p.ACTION = 193 THEN 'SELECT'
WHEN p.ACTION = 195 THEN 'INSERT'
WHEN p.ACTION = 196 THEN 'DELETE'
WHEN p.ACTION = 197 THEN 'UPDATE'
WHEN p.ACTION = 198 THEN 'CREATE TABLE'
WHEN p.ACTION = 203 THEN 'CREATE DATABASE'
WHEN p.ACTION = 207 THEN 'CREATE VIEW'
WHEN p.ACTION = 222 THEN 'CREATE PROCEDURE'
WHEN p.ACTION = 224 THEN 'EXECUTE'
WHEN p.ACTION = 228 THEN 'BACKUP DATABASE'
WHEN p.ACTION = 233 THEN 'CREATE DEFAULT'
WHEN p.ACTION = 235 THEN 'BACKUP LOG'
WHEN p.ACTION = 236 THEN 'CREATE RULE' END as permission_name,
CASE WHEN p.protecttype = 204 or p.protecttype = 205 THEN 'GRANT' ELSE 'DENY' END as state_desc,
OBJECT_NAME(p.id) as ObjectName, u.name as UserName
FROM sysprotects p inner join sysusers u on p.uid = u.uid
where OBJECT_NAME(id) = @objectname";
                SqlCommand command = new SqlCommand(sql, connection);
                command.CommandType = CommandType.Text;
                command.Parameters.AddWithValue("@objectname", (object)ObjectName ?? DBNull.Value);
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    DBOjectPermissions p = new DBOjectPermissions();
                    p.PermissionName = (string) reader["permission_name"];
                    p.StateDesc = (string) reader["state_desc"];
                    p.ObjectName = (string) reader["ObjectName"];
                    p.UserName = (string) reader["UserName"];
                    list.Add(p);
                }
            }
            catch
            {
                // The bare throw passes the exception up with its stack unchanged. The finally
                // block still closes the reader, while the connection stays open for the caller.
                throw;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return list;
        }

        /// <summary>
        /// Builds the connection string piece by piece; the database is left out when it is null or
        /// empty. For example, server srv with no database and no user gives "Data
        /// Source=srv;Integrated Security=SSPI;". The connection is opened before it is returned,
        /// and the caller must close it.
        /// </summary>
        public static SqlConnection GetConnection(string server, string database, string user, string password)
        {
            SqlConnection connection;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Data Source={0};", server);
            if (!String.IsNullOrEmpty(database))
            {
                sb.AppendFormat("Initial Catalog={0};", database);
            }

            // When no user is given, Windows integrated authentication is used and the password
            // argument is ignored.
            if (!String.IsNullOrEmpty(user))
            {
                sb.AppendFormat("User ID={0};Password={1};", user, password);
            }
            else
            {
                sb.Append("Integrated Security=SSPI;");
            }

            connection = new SqlConnection(sb.ToString());
            connection.Open();

            return connection;
        }

        /// <summary>
        /// Returns the bare names of all objects that OBJECTPROPERTY marks as procedures, with no
        /// owner prefix, in whatever order the server returns them.
        /// </summary>
        public static List<string> GetSprocList(SqlConnection connection)
        {
            SqlDataReader reader = null;
            List<string> list = new List<string>();

            try
            {
                SqlCommand command =
                    new SqlCommand("select name from dbo.sysobjects where  OBJECTPROPERTY(id, N'IsProcedure') = 1", connection);
                command.CommandType = CommandType.Text;
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    list.Add((string)reader["name"]);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return list;
        }

        /// <summary>
        /// Returns the script text for one procedure: a drop block, the definition, a closing GO,
        /// then any permission statements. If sp_helptext returns no rows, only the permission part
        /// is returned, which may itself be empty.
        /// </summary>
        public static string GetSproc(SqlConnection connection, string sprocname)
        {
            SqlDataReader reader = null;
            StringBuilder sb = new StringBuilder();

            try
            {
                SqlCommand command =
                    new SqlCommand("sp_helptext", connection);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@objname", sprocname);
                // sp_helptext returns the definition split over several rows of a text column, so
                // the rows are joined in order.
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    string text = (string) reader["text"];

                    // Normalises line endings: each \r is dropped and each \n becomes \r\n. So
                    // both "a\r\nb" and "a\nb" come out as "a\r\nb".
                    foreach (char c in text)
                    {
                        switch (c)
                        {
                            case '\r':
                                break;
                            case '\n':
                                sb.Append("\r\n");
                                break;
                            default:
                                sb.Append(c);
                                break;
                        }
                    }
                }
                // Closed here rather than only in finally, because the permission query below runs
                // on the same connection. A SqlConnection allows only one open reader at a time
                // unless multiple active result sets are enabled.
                reader.Close();

                // insert drop stored procedure text if an output was found to include drop
                if (sb.Length > 0)
                {
                    // Inserting at position 0 puts the drop block in front of the definition
                    // already collected. The appended GO then closes the CREATE batch.
                    sb.Insert(0, String.Format(DELETETEXT, sprocname));
                    sb.AppendLine("");
                    sb.AppendLine("GO");
                    sb.AppendLine("");
                }

                // script out permissions

                sb.Append(DBScript.ScriptDBPermissions(GetObjectPermissions(connection, sprocname)));
            }
            catch
            {
                throw;
            }
            finally
            {
                // IsClosed is checked because the reader may already have been closed after the
                // definition loop.
                if (reader != null && !reader.IsClosed)
                    reader.Close();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the names of inline, scalar and table-valued functions, matched with the same
        /// three OBJECTPROPERTY tests that DELETETEXTFUNC uses.
        /// </summary>
        public static List<string> GetFunctionList(SqlConnection connection)
        {
            SqlDataReader reader = null;
            List<string> list = new List<string>();

            try
            {
                SqlCommand command =
                    new SqlCommand("select name from dbo.sysobjects where  OBJECTPROPERTY(id, N'IsInlineFunction') = 1 OR OBJECTPROPERTY(id, N'IsScalarFunction') = 1 OR OBJECTPROPERTY(id, N'IsTableFunction') = 1", connection);
                command.CommandType = CommandType.Text;
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    list.Add((string)reader["name"]);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return list;
        }

        /// <summary>
        /// Same steps as GetSproc, but it uses the function drop template and appends no permission
        /// statements. It returns an empty string when sp_helptext returns no rows.
        /// </summary>
        public static string GetFunction(SqlConnection connection, string name)
        {
            SqlDataReader reader = null;
            StringBuilder sb = new StringBuilder();

            try
            {
                SqlCommand command =
                    new SqlCommand("sp_helptext", connection);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@objname", name);
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    string text = (string)reader["text"];

                    foreach (char c in text)
                    {
                        switch (c)
                        {
                            case '\r':
                                break;
                            case '\n':
                                sb.Append("\r\n");
                                break;
                            default:
                                sb.Append(c);
                                break;
                        }
                    }
                }
                reader.Close();

                // insert drop stored function text if an output was found to include drop
                if (sb.Length > 0)
                {
                    sb.Insert(0, String.Format(DELETETEXTFUNC, name));
                    sb.AppendLine("");
                    sb.AppendLine("GO");
                    sb.AppendLine("");
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (reader != null && !reader.IsClosed)
                    reader.Close();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the names of user tables only; system tables fail the IsUserTable test.
        /// </summary>
        public static List<string> GetTableList(SqlConnection connection)
        {
            SqlDataReader reader = null;
            List<string> list = new List<string>();

            try
            {
                SqlCommand command =
                    new SqlCommand("select name from dbo.sysobjects where  OBJECTPROPERTY(id, N'IsUserTable') = 1", connection);
                command.CommandType = CommandType.Text;
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    list.Add((string)reader["name"]);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return list;
        }

        /// <summary>
        /// Owner keeps its default of dbo because GetTable never sets it. Columns is null until
        /// GetTable fills it.
        /// </summary>
        public class TableInfo
        {
            public String Name = "";
            public String Owner = "dbo";

            public List<ColumnInfo> Columns = null;
        }

        /// <summary>
        /// One column row from GetTableColumns. Length, Precision and Scale hold the raw syscolumns
        /// values for every type.
        /// </summary>
        public class ColumnInfo
        {
            public int ColumnId = 0;
            public String ColumnName = "";
            public String DataType = "";
            public int Length = 0;
            public int Precision = 0;
            public int Scale = 0;
            public bool Nullable = false;
        }

        /// <summary>
        /// Fills only the name and columns; columns are matched by bare table name alone.
        /// </summary>
        public static TableInfo GetTable(SqlConnection connection, string name)
        {
            TableInfo table = new TableInfo();
            table.Name = name;

            table.Columns = GetTableColumns(connection, name);

            return table;
        }

        /// <summary>
        /// Reads column metadata by joining syscolumns to systypes on the type id. Ordering by
        /// colid keeps the list in the table's definition order. A null name is sent as an empty
        /// string.
        /// </summary>
        public static List<ColumnInfo> GetTableColumns(SqlConnection connection, string name)
        {
            SqlDataReader reader = null;
            List<ColumnInfo> list = new List<ColumnInfo>();
            
            try
            {
                string sql =
                    @"select c.colid as column_id, c.name as Column_name, ty.name as data_type,
c.length as Length, c.xprec as [precision], c.xscale as scale, 
c.isnullable as Nullable
from syscolumns c inner join systypes ty on c.xtype = ty.xusertype
where object_name(c.id) = @tablename
order by c.colid";
                SqlCommand command = new SqlCommand(sql, connection);
                command.CommandType = CommandType.Text;
                command.Parameters.AddWithValue("@tablename", (object)name ?? String.Empty);
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    ColumnInfo info = new ColumnInfo();
                    // Each cast must match the exact boxed type the reader returns, because
                    // unboxing to any other type throws. The casts expect colid and length as
                    // short, precision and scale as byte, and isnullable as int.
                    info.ColumnId = (short) reader["column_id"];
                    info.ColumnName = (string) reader["Column_name"];
                    info.DataType = (string) reader["data_type"];
                    info.Length = (short)reader["length"];
                    info.Precision = (byte) reader["precision"];
                    info.Scale = (byte) reader["scale"];
                    // isnullable is 1 for a nullable column, and any other value is read as not
                    // nullable.
                    info.Nullable = ((int)reader["Nullable"] == 1);

                    list.Add(info);
                }
                // Closed early like GetSproc does; the finally block skips a second close.
                reader.Close();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (reader != null && !reader.IsClosed)
                    reader.Close();
            }

            return list;
        }

        /// <summary>
        /// Uses the sp_databases system procedure and keeps only its DATABASE_NAME column.
        /// </summary>
        public static List<string> GetDatabaseList(SqlConnection connection)
        {
            SqlDataReader reader = null;
            List<string> list = new List<string>();

            try
            {
                SqlCommand command = new SqlCommand("sp_databases", connection);
                command.CommandType = CommandType.StoredProcedure;
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    list.Add((string)reader["DATABASE_NAME"]);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return list;
        }

        /// <summary>
        /// Does the same quote doubling as Sanitize, but a null or empty input is returned
        /// unchanged instead of throwing.
        /// </summary>
        public static string dbSanitize(string input)
        {
            string output = input;
            if(!String.IsNullOrEmpty(input))
            {
                output = input.Replace("'", "''");
            }

            return output;
        }
    }
}
