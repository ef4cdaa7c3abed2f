// Applies a T-SQL script file to a database, as one batch, through Microsoft.Data.SqlClient:
// dotnet run apply-sql.cs -- "<connection string>" <script.sql>
// start.sh uses it to lay the base schema (002_NorraRia/sql/TVTools.sql) into an empty main database.
#:package Microsoft.Data.SqlClient@6.1.4
using Microsoft.Data.SqlClient;

using var connection = new SqlConnection(args[0]);
connection.Open();
using var command = new SqlCommand(File.ReadAllText(args[1]), connection);
command.ExecuteNonQuery();
Console.WriteLine($"Applied {args[1]}");
