// Starts the SQL Server stand-in: dotnet run --project stubs/SqlServer -- PORT FILE
var port = new SqlServerStandIn.TdsServer(args[1]).Start(int.Parse(args[0]));
System.Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port + ", database file " + args[1]);
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
