/*
 * Each test gets a fresh xUnit instance, so the constructor builds a new temporary directory, a
 * SQLite file seeded with two rows, and a TdsServer on a free port. Run feeds command lines to the
 * shell and captures everything written to the console. Every test first runs set with the
 * connection string, then checks the output, the shell's Sessions, written files, or the table
 * read directly through the Sqlite helper.
 */
using System;
using System.IO;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Xunit;

using Ixvivan.Shell.Host;
using Ixvivan.Shell.Sqlserver;
using SqlServerStandIn;

/// <summary>
/// Each test types command lines into the shell stand-in with the real Startup, against the SQL
/// Server stand-in on a fresh SQLite file, in a fresh working directory.
/// </summary>
public class CommandTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    private readonly string file;
    private readonly string connection;
    private readonly Shell shell = new Shell(new Startup());

    public CommandTests()
    {
        file = Path.Combine(directory, "demo.db");
        // Port 0 lets the listener pick a free port, and Start returns it so the connection string
        // points at this server.
        var port = new TdsServer(file).Start(0);
        connection = "Server=127.0.0.1," + port + ";Database=demo;User Id=sa;Password=x;Encrypt=False";
        // Tests write files such as db.json or script.sql into this directory and name them
        // without a path.
        shell.CurrentDirectory = directory;
        // The seeded rows are (1, 'ab') and (2, null); the null row checks that a null value
        // prints as an empty column.
        Sqlite("create table t (id int, name nvarchar(20)); insert into t values (1, 'ab'); insert into t values (2, null)");
    }

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// Runs the lines and returns what the commands printed and logged.
    /// </summary>
    private string Run(params string[] lines)
    {
        var output = new StringWriter();
        // ShellContext.Log writes through Console.WriteLine, so logged messages appear here as
        // "Level: message".
        Console.SetOut(output);
        foreach (var line in lines)
            shell.Run(line);
        return output.ToString();
    }

    private object Sqlite(string sql)
    {
        // A separate connection to the same file sees what the server's connection committed.
        using var database = new SqliteConnection("Data Source=" + file);
        database.Open();
        using var command = database.CreateCommand();
        command.CommandText = sql;
        // SQLite returns count(*) as a long, so the assertions compare with 2L and 0L.
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Each value is padded to 20 characters and followed by the separator, the last one included,
    /// so Row(",", "id") gives "id", 18 spaces, "," and "\n".
    /// </summary>
    private static string Row(string separator, params string[] values) => string.Concat(Array.ConvertAll(values, v => v.PadRight(20) + separator)) + "\n";

    [Fact]
    public void Set_keeps_a_bare_or_named_connection_string()
    {
        // Shell.Run strips the quotes, and the connection string becomes a parameter key with no
        // value.
        Run("set \"" + connection + "\"", "set -c other -n Second");

        Assert.Equal(connection, shell.Sessions["DbConnection"]);
        Assert.Equal("other", shell.Sessions["Second"]);
    }

    [Fact]
    public void Set_reads_a_settings_file_or_appsettings_json()
    {
        File.WriteAllText(Path.Combine(directory, "db.json"), "{\"ConnectionStrings\":{\"Second\":\"second\"}}");
        File.WriteAllText(Path.Combine(directory, "appsettings.json"), "{\"ConnectionStrings\":{\"DbConnection\":\"first\"}}");

        Run("set -f db.json -n Second");
        Assert.Equal("second", shell.Sessions["Second"]);
        Assert.Equal("second", ((IConfiguration)shell.Sessions["Configuration"]).GetConnectionString("Second"));

        Run("set");
        Assert.Equal("first", shell.Sessions["DbConnection"]);
    }

    [Fact]
    public void Query_prints_the_rows_in_20_character_columns()
    {
        var output = Run("set \"" + connection + "\"", "query \"select * from t\"");

        Assert.StartsWith(Row("   ", "id", "name") + Row("   ", "1", "ab") + Row("   ", "2", "") + "Info: Sqlserver.Query.Timer: ", output);
    }

    [Fact]
    public void Query_appends_csv_to_a_file_in_the_working_directory()
    {
        // The same query runs twice, so the expected file holds the rows twice, showing it is
        // appended to and not overwritten.
        Run("set \"" + connection + "\"", "query \"select * from t\" -o out -f 1", "query \"select * from t\" -o out -f 1");

        var rows = Row(",", "id", "name") + Row(",", "1", "ab") + Row(",", "2", "");
        Assert.Equal(rows + rows, File.ReadAllText(Path.Combine(directory, "out.csv")));
    }

    [Fact]
    public void Query_and_exc_run_stored_procedures()
    {
        // The server stores each create procedure batch instead of running it, and a later call by
        // name runs the stored body.
        var output = Run("set \"" + connection + "\"", "exc \"create procedure p_names as select name from t\"", "query p_names -t 1",
            "exc \"create proc p_clear as delete from t\"", "exc p_clear -t 1");

        Assert.Contains(Row("   ", "name") + Row("   ", "ab") + Row("   ", ""), output);
        // p_clear deletes both seeded rows.
        Assert.Contains("Info: Execute.Rows: 2 Rows\n", output);
        Assert.Equal(0L, Sqlite("select count(*) from t"));
    }

    [Fact]
    public void Exc_runs_a_statement_or_a_script_file_and_logs_the_rows_affected()
    {
        File.WriteAllText(Path.Combine(directory, "script.sql"), "update t set name = 'cd' where id = 2;\ndelete from t where id = 1;\n");

        var output = Run("set \"" + connection + "\"", "exc \"insert into t values (3, 'x'); insert into t values (4, 'y')\"", "exc -f script.sql");

        Assert.Contains("Info: Execute.Rows: 2 Rows\n", output);
        Assert.Equal("cd", Sqlite("select group_concat(name) from t where id < 3"));
        // Two seeded rows, plus two inserted, minus the one deleted by the script, leaves 3.
        Assert.Equal(3L, Sqlite("select count(*) from t"));
    }

    [Theory]
    [InlineData("set", "Error: 不存在配置文件:appsettings.json\n")]
    [InlineData("query \"delete from t\" -n Second", "Error: 连接:Second,不存在\n")]
    [InlineData("query \"select * from nothere\"", "Error: no such table: nothere\n")]
    [InlineData("exc -f none.sql -q \"delete from t\"", "Error: 文件不存在:none.sql\n")]
    [InlineData("exc", "Error: 缺少参数:-q\n")]
    public void An_error_is_logged_and_nothing_runs(string line, string error)
    {
        Run("set \"" + connection + "\"");

        Assert.Equal(error, Run(line));
        // Only the connection from set is in Sessions, so the failing line stored nothing.
        Assert.Equal(connection, Assert.Single(shell.Sessions).Value);
        Assert.Equal(2L, Sqlite("select count(*) from t"));
    }
}
