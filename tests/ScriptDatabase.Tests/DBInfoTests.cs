using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using SqlServer;
using Xunit;

namespace ScriptDatabase.Tests
{
    /// <summary>
    /// Each job through the SQL Server stand-in, serving stubs/SqlServer/catalog.json.
    /// </summary>
    public class DBInfoTests
    {
        private static readonly StandInServer Server =
            new StandInServer(0, Path.Combine(AppContext.BaseDirectory, "catalog.json"));
        private static readonly string Address = "127.0.0.1," + Server.Port;
        private static readonly string NL = Environment.NewLine;

        private static SqlConnection Connect()
        {
            return DBInfo.GetConnection(Address, "Shop", "sa", "secret");
        }

        [Fact]
        public void ProgramScriptsDatabaseListsDatabasesAndReportsUnknownDatabase()
        {
            StringWriter output = new StringWriter();
            StringWriter error = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);

            Assert.Equal(0, Program.Main(new string[] { Address, "Shop", "sa", "secret" }));
            string script = output.ToString();
            Assert.Contains("drop procedure [dbo].[GetOrder]", script);
            Assert.Contains("DENY EXECUTE ON [dbo].[GetOrder] TO [guest]" + NL + "GO" + NL, script);
            Assert.Contains("drop procedure [dbo].[ListCustomers]" + NL + NL + "GO" + NL + NL
                + "CREATE PROCEDURE ListCustomers\r\nAS\r\n", script);
            Assert.Contains("drop function [dbo].[OrderTotal]", script);
            Assert.Contains("-- Table [dbo].[Orders]" + NL + "--   Id int length 4 precision 10 scale 0 NOT NULL", script);
            Assert.Contains("--   Total decimal length 9 precision 18 scale 2 NULL", script);

            output.GetStringBuilder().Clear();
            Assert.Equal(0, Program.Main(new string[] { Address, "", "sa", "secret" }));
            Assert.Equal("Shop" + NL + "Archive" + NL, output.ToString());

            Assert.Equal(1, Program.Main(new string[] { Address, "Nope", "sa", "x" }));
            Assert.Contains("Cannot open database \"Nope\" requested by the login.", error.ToString());
        }

        [Fact]
        public void GetSprocScriptsDropHeaderBodyAndPermissions()
        {
            using (SqlConnection connection = Connect())
            {
                Assert.Equal(String.Format(DBInfo.DELETETEXT, "GetOrder")
                    + "CREATE PROCEDURE GetOrder @Id int\r\nAS\r\nSELECT Id, CustomerId, Total FROM Orders WHERE Id = @Id\r\n"
                    + NL + "GO" + NL + NL
                    + "GRANT EXECUTE ON [dbo].[GetOrder] TO [public]" + NL + "GO" + NL
                    + "DENY EXECUTE ON [dbo].[GetOrder] TO [guest]" + NL + "GO" + NL
                    + "GRANT EXECUTE ON [dbo].[GetOrder] TO [Sales{EU}]" + NL + "GO" + NL,
                    DBInfo.GetSproc(connection, "GetOrder"));
            }
        }

        [Fact]
        public void GetFunctionScriptsDropHeaderAndBodyWithoutPermissions()
        {
            using (SqlConnection connection = Connect())
            {
                string script = DBInfo.GetFunction(connection, "OrderTotal");
                Assert.StartsWith(String.Format(DBInfo.DELETETEXTFUNC, "OrderTotal")
                    + "CREATE FUNCTION OrderTotal (@Id int)\r\nRETURNS money\r\n", script);
                Assert.EndsWith("END\r\n" + NL + "GO" + NL + NL, script);
            }
        }

        [Fact]
        public void GetTableReadsColumnsInOrder()
        {
            using (SqlConnection connection = Connect())
            {
                DBInfo.TableInfo table = DBInfo.GetTable(connection, "Orders");
                Assert.Equal("Orders", table.Name);
                Assert.Equal(new List<string> { "1 Id int 4 10 0 False", "2 CustomerId int 4 10 0 False", "3 Total decimal 9 18 2 True" },
                    table.Columns.ConvertAll(c => String.Format("{0} {1} {2} {3} {4} {5} {6}",
                        c.ColumnId, c.ColumnName, c.DataType, c.Length, c.Precision, c.Scale, c.Nullable)));
            }
        }

        [Fact]
        public void GetObjectPermissionsReadsRowsAndNoneForNullName()
        {
            using (SqlConnection connection = Connect())
            {
                DBInfo.DBOjectPermissions p = Assert.Single(DBInfo.GetObjectPermissions(connection, "Customers"));
                Assert.Equal("GRANT SELECT Customers public",
                    String.Format("{0} {1} {2} {3}", p.StateDesc, p.PermissionName, p.ObjectName, p.UserName));
                Assert.Empty(DBInfo.GetObjectPermissions(connection, null));
            }
        }

        [Fact]
        public void SanitizeDoublesQuotesAndDbSanitizeKeepsNullAndEmpty()
        {
            Assert.Equal("O''Brien", DBInfo.Sanitize("O'Brien"));
            Assert.Equal("O''Brien", DBInfo.dbSanitize("O'Brien"));
            Assert.Null(DBInfo.dbSanitize(null));
            Assert.Equal("", DBInfo.dbSanitize(""));
        }
    }
}
