using Xunit;

namespace Dalrivia.Test.Client.Api
{
	public class ConnectionTests
	{
		[Fact]
		public void MessagingModeConnectsAndQuitDisconnects()
		{
			using ConsoleRun run = new ConsoleRun();
			run.Expect("Using Messaging");
			run.Expect("Connected.\n\n> ");
			// Expect returns the output up to the next prompt, so only the reply to isconn is
			// checked for True.
			Assert.Contains("True", run.Type("isconn").Expect("\n> "));
			Assert.Contains("Disconnecting ...", run.Quit());

			using ConsoleRun piped = new ConsoleRun();
			// Closing the input without typing q must still end the console, and it must
			// disconnect first.
			piped.Type("isconn").EndInput().WaitForExit();
			piped.Expect("Disconnecting ...\nDone.");
		}

		[Fact]
		public void StartFailsWithoutEmsOrClientId()
		{
			using ConsoleRun noEms = new ConsoleRun("c1 localhost 1");
			noEms.Expect("CSystemException: Cannot connect to the eMS on localhost:1");
			Assert.NotEqual(0, noEms.WaitForExit());

			using ConsoleRun noClientId = new ConsoleRun("");
			// An empty argument string leaves the console without a client id.
			noClientId.Expect("Need to provide a clientId!");
			Assert.NotEqual(0, noClientId.WaitForExit());
		}

		[Fact]
		public void SdaModeStartsUpAndQuitShutsDown()
		{
			using ConsoleRun run = new ConsoleRun("c1 SDA");
			run.Expect("Using SDA");
			run.Expect("Started.");
			Assert.Contains("Shutting down ...", run.Quit());
		}

		[Fact]
		public void ConnectDisconnectAndStartup()
		{
			using ConsoleRun run = new ConsoleRun();
			run.Type("disconnect", "isconn").Expect("False");
			run.Type("connect").Expect("Need to specify client ID!");
			run.Type("connect c2 localhost " + run.Ems.Port, "isconn").Expect("True");
			// shutdown works only for a system that this client started up, and a plain connect
			// starts none.
			run.Type("shutdown").Expect("No system was started up by this client");
			run.Type("startup c3", "isconn").Expect("True");
			Assert.Contains("Shutting down ...", run.Quit());
		}

		[Fact]
		public void HelpBadCommandAndRepeat()
		{
			using ConsoleRun run = new ConsoleRun();
			run.Type("help").Expect("execto -- set the timeout in milliseconds for synch request");
			run.Type("nonsense").Expect("Bad command!");
			// j runs the previous line again, which shows as the echoed command before its error.
			run.Type("j").Expect("> nonsense\nBad command!");
			run.Quit();
		}
	}
}
