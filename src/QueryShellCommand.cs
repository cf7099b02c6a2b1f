/*
 * Runs a T-SQL query or stored procedure against a named session connection, streams the result
 * set through ReadToAsync to the console or a file, then logs the elapsed time. -o sets the
 * destination, -f the file format, -t the command type and -n the session entry; -f and -t default
 * to "0". A missing statement or connection, or any exception, is logged and ends the command.
 */
using Microsoft.Data.SqlClient;

using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using Ixvivan.Shell.Abstractions;

namespace Ixvivan.Shell.Sqlserver
{
    public class QueryShellCommand : ShellCommandAsync
    {
        public override async Task ExecuteAsync(ShellContext context)
        {

            ReadOnlyDictionary<string, object> args = context.Parameters;

            var q = args.GetString("-q");
            var o = args.GetString("-o");
            var n = args.GetString("-n") ?? "DbConnection";

            // Here -f is the output format passed on as Output.ext, not a script file as in the
            // exc command.
            var f = args.GetString("-f") ?? "0";
            var t = args.GetString("-t") ?? "0";

            if (string.IsNullOrEmpty(q))
            {
                // When no argument starts with '-', the statement is the command text after its
                // key: TrimStart strips any leading run of the characters in "query", and then
                // spaces and quotes are removed.
                if (!args.Keys.Where(a => a.StartsWith('-')).Any())
                    q = context.CurrentCommandString.TrimStart("query".ToCharArray()).Trim().TrimStart('"').TrimEnd('"');
                else
                    q = args.Keys.First();
            }

            if (string.IsNullOrEmpty(q))
            {
                context.Log("缺少参数:-q", LogLeve.Error);
                return;
            }

            var connStr = context.Sessions.GetString(n);

            if (string.IsNullOrEmpty(connStr))
            {
                context.Log("连接:"+n+",不存在",LogLeve.Error); return;
            }

            try
            {

                var cmt = Ixvivan.Shell.Abstractions.Extensions.ToEnum<CommandType>(t);

                var stopwatch = new Stopwatch();
                stopwatch.Start();

                using var conn = new SqlConnection(connStr);
                // Any command type other than text selects a stored procedure.
                using var cmd = new SqlCommand(q, conn)
                {
                    CommandType = cmt == CommandType.text ? System.Data.CommandType.Text : System.Data.CommandType.StoredProcedure,
                };

                await conn.OpenAsync();

                // ReadToAsync drains the reader before the timer stops, so the logged time
                // includes writing every row.
                await (await cmd.ExecuteReaderAsync()).ReadToAsync(new Output(context.CurrentDirectory, o, f));

                stopwatch.Stop();
                context.Log(string.Format("Sqlserver.Query.Timer: {0} ms", stopwatch.ElapsedMilliseconds), LogLeve.Info);
            }
            catch (Exception err)
            {
                context.Log(err.Message, LogLeve.Error,true);
            }
        }
    }
}
