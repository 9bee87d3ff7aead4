using System;
using System.Data.SqlClient;

namespace ScriptDatabase
{
    public class Program
    {
        /// <summary>
        /// ScriptDatabase &lt;server&gt; [&lt;database&gt; [&lt;user&gt; &lt;password&gt;]]: with no
        /// database lists the server's databases, else writes the database as a T-SQL script.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ScriptDatabase <server> [<database> [<user> <password>]]");
                return 1;
            }

            string database = args.Length > 1 ? args[1] : null;
            SqlConnection connection = null;

            try
            {
                connection = DBInfo.GetConnection(args[0], database,
                    args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null);

                if (String.IsNullOrEmpty(database))
                {
                    foreach (string name in DBInfo.GetDatabaseList(connection))
                    {
                        Console.WriteLine(name);
                    }
                    return 0;
                }

                foreach (string name in DBInfo.GetSprocList(connection))
                {
                    Console.Write(DBInfo.GetSproc(connection, name));
                }

                foreach (string name in DBInfo.GetFunctionList(connection))
                {
                    Console.Write(DBInfo.GetFunction(connection, name));
                }

                foreach (string name in DBInfo.GetTableList(connection))
                {
                    DBInfo.TableInfo table = DBInfo.GetTable(connection, name);
                    Console.WriteLine("-- Table [{0}].[{1}]", table.Owner, table.Name);
                    foreach (DBInfo.ColumnInfo column in table.Columns)
                    {
                        Console.WriteLine("--   {0} {1} length {2} precision {3} scale {4} {5}",
                            column.ColumnName, column.DataType, column.Length, column.Precision, column.Scale,
                            column.Nullable ? "NULL" : "NOT NULL");
                    }
                }
                return 0;
            }
            catch (SqlException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
        }
    }
}
