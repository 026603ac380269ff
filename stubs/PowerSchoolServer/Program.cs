// Stands in for a PowerSchool server: starts the stand-in Server on 127.0.0.1 and runs until
// Ctrl+C or until the process is killed.
using System;
using System.Threading;

namespace PowerSchoolServer
{
	public class Program
	{
		public static int Main(string[] args)
		{
			int port;
			if (args.Length < 2 || !int.TryParse(args[0], out port))
			{
				Console.WriteLine("usage: PowerSchoolServer <port> <dataFile>");
				return 2;
			}

			ManualResetEvent stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				stop.Set();
			};

			using (Server server = new Server(port, args[1]))
			{
				server.Start();
				Console.WriteLine("Listening on http://127.0.0.1:" + port + "/");
				stop.WaitOne();
			}
			return 0;
		}
	}
}
