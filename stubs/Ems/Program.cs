// Stand-in eMS program: serves EmsStandIn with the servers of system.xml on a loopback port (default 2506).
using System;
using System.IO;
using System.Threading;

namespace Ems
{
	class Program
	{
		static void Main(string[] args)
		{
			EmsStandIn ems = new EmsStandIn(Path.Combine(AppContext.BaseDirectory, "system.xml"));
			ems.Start(args.Length > 0 ? Int32.Parse(args[0]) : 2506);
			Console.WriteLine("Stand-in eMS listening on localhost:" + ems.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
