// Stand-in for the shell host's abstractions (namespace Ixvivan.Shell.Abstractions), which can't be
// had here: only the members that the plug-in and the shell stand-in in stubs/Shell call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Ixvivan.Shell.Abstractions
{
    /// <summary>
    /// The plug-in's entry point, created and called by the shell when it loads the plug-in.
    /// </summary>
    public interface IStartup
    {
        void Configure(ShellHostBuilder app);
        void ConfigureServices(IConfiguration configuration, IServiceCollection services);
    }

    public class ShellCommandOption
    {
        public string Key { get; set; }
        public string Description { get; set; }
        public Type Type { get; set; }
    }

    /// <summary>
    /// Holds the registered commands by key; a later registration of a key replaces the earlier.
    /// </summary>
    public class ShellHostBuilder
    {
        public Dictionary<string, ShellCommandOption> Commands { get; } = new Dictionary<string, ShellCommandOption>();

        public ShellHostBuilder AddCommand<T>(Action<ShellCommandOption> configure) where T : IShellCommand, new()
        {
            var option = new ShellCommandOption { Type = typeof(T) };
            configure(option);
            Commands[option.Key] = option;
            return this;
        }
    }

    public interface IShellCommand : IDisposable
    {
        void Execute(ShellContext context);
    }

    /// <summary>
    /// A command whose work is asynchronous; the shell runs it to its end like any other command.
    /// </summary>
    public abstract class ShellCommandAsync : IShellCommand
    {
        public abstract Task ExecuteAsync(ShellContext context);

        public void Execute(ShellContext context) => ExecuteAsync(context).GetAwaiter().GetResult();

        public virtual void Dispose()
        {
        }
    }

    public enum LogLeve
    {
        Info, Success, Error
    }

    public class ShellContext
    {
        public ReadOnlyDictionary<string, object> Parameters { get; set; }
        public Dictionary<string, object> Sessions { get; set; }
        public string CurrentDirectory { get; set; }
        public string CurrentCommandString { get; set; }

        /// <summary>
        /// Prints the level and the message; the shell's emphasis flag is not shown by this stand-in.
        /// </summary>
        public void Log(string message, LogLeve level, bool emphasis = false)
        {
            Console.WriteLine(level + ": " + message);
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// The value under key as text, or null when the key is absent.
        /// </summary>
        public static string GetString(this IReadOnlyDictionary<string, object> values, string key)
        {
            return values.TryGetValue(key, out var value) ? value?.ToString() : null;
        }

        /// <summary>
        /// Parses a member's name or number, so "0" gives the first member.
        /// </summary>
        public static T ToEnum<T>(this string value) where T : struct, Enum
        {
            return Enum.Parse<T>(value, true);
        }
    }
}
