/*
 * Registers the SQL Server shell commands with the host: set stores connection strings, query
 * prints result sets and exc runs non-query statements, each under its key with help text. The two
 * enums hold the command types and output formats that those commands parse from their arguments.
 * ConfigureServices adds no services.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Ixvivan.Shell.Abstractions;

namespace Ixvivan.Shell.Sqlserver
{
    /// <summary>
    /// Because this enum is declared in this namespace, it hides System.Data.CommandType in the
    /// command classes, which is why they name the ADO.NET type in full. text is 0 and proc is 1,
    /// so "0" and "1" arguments parse to them.
    /// </summary>
    public enum CommandType
    {
        text, proc
    }
    /// <summary>
    /// text is 0 and csv is 1, matching the numeric -f values that query accepts.
    /// </summary>
    public enum ToFormat
    { 
        text,csv
    }
    public class Startup : IStartup
    {
        public void Configure(ShellHostBuilder app)
        {
            app.AddCommand<SetShellCommand>(option => {
                // The key is the word that starts the command in the shell. QueryShellCommand and
                // ExecuteShellCommand strip their own key's characters from the raw command text,
                // so these keys and those trimmed letters must stay in step.
                option.Key = "set";
                option.Description = "\r\n" +
                    "             设置或者修改数据连接字符串,无参数将自动读取工作目录的 appsettings.json\r\n" +
                    "            :字符串, 设置 \"ConnectionString\" 名称为 DbConnection\r\n" +
                    "     -f     :配置文件名称 appsettings.json 文件,读取 ConnectionString 节点\r\n" +
                    "     -c     :连接字符串 \"ConnectionString\"\r\n" +
                    "     -n     :连接字符串名称 -f 读取的节点名称,-c 命令连接名 默认 DbConnection\r\n";
                })
             .AddCommand<QueryShellCommand>(option => {
                 option.Key = "query";
                 option.Description = "\r\n" +
                     "             查询数据\r\n" +
                     "            :默认 设置 \"ConnectionString\" 名称为 DbConnection\r\n" +
                     "     -q     :T-Sql查询语句 \"select * from \" 配合其他命令需要\"包裹\r\n" +
                     "     -o     :输出配置 默认 0, 0:到控制台, 字符:文件路径,支持相对,绝对路径\r\n" +
                     "     -n     :连接字符串名称 默认 DbConnection\r\n" +
                     "     -f     :保存格式 默认 无 0:text,1:csv -o 参数为 文件地址时需要\r\n" +
                     "     -t     :执行类型 默认 0 0:text,1:proc\r\n";
             })
                .AddCommand<ExecuteShellCommand>(option => {
                    option.Key = "exc";
                    option.Description = "\r\n" +
                        "             执行命令\r\n" +
                        "            :默认 设置 \"ConnectionString\" 名称为 DbConnection\r\n" +
                        "     -q     :T-Sql查询语句 \"select * from \" 配合其他命令需要\"包裹\r\n" +
                        "     -n     :连接字符串名称 默认 DbConnection\r\n" +
                        "     -t     :执行类型 默认 0 0:text,1:proc\r\n" +
                        "     -f     :执行脚本文件 默认 无,支持相对,绝对路径\r\n";
                });

        }
        public void ConfigureServices(IConfiguration configuration, IServiceCollection services)
        {
        }
    }
}
