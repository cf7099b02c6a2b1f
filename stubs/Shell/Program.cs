// Stand-in shell: reads command lines from standard input until it ends.
var shell = new Ixvivan.Shell.Host.Shell(new Ixvivan.Shell.Sqlserver.Startup());
string line;
while ((line = System.Console.ReadLine()) != null)
    shell.Run(line);
