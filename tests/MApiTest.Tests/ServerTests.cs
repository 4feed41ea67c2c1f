/*
 * Checks the console's server and cluster commands against a running local system: queries for
 * clusters, a cluster's servers and the system folder, and service start, stop and restart. Server
 * and system listeners are added with one command and removed with another, and each test checks
 * that events appear only while a listener is registered. Requests read from XML files pause and
 * resume a server or run into an execute timeout. Each test opens its own ConsoleRun, types
 * commands and waits for output text.
 */
using Xunit;

namespace Dalrivia.Test.Client.Api
{
	public class ServerTests
	{
		[Fact]
		public void ClustersOfRunningServers()
		{
			using ConsoleRun run = new ConsoleRun();
			// Ending the match at the next "> " prompt pins the whole list, so an extra cluster
			// would fail the check.
			run.Type("getc prod").Expect("Clusters:\n   ClusterA\n\n> ");
			run.Type("getc image").Expect("Clusters:\n   ClusterB\n\n> ");
			run.Type("getc bridge").Expect("Clusters:\n\n> ");
			// Stopping the only image service removes ClusterB, so the list comes back empty.
			run.Type("stops localhost image", "getc image").Expect("Clusters:\n\n> ");
			run.Quit();
		}

		[Fact]
		public void ServersOfACluster()
		{
			using ConsoleRun run = new ConsoleRun();
			run.Type("getcs ClusterA false").Expect("> PS1\n\n> ");
			// The true flag adds BS1, which the restart below shows is the bridge server of
			// ClusterA.
			run.Type("getcs ClusterA true").Expect("PS1\nBS1\n\n> ");
			run.Type("getcs Nowhere true").Expect("There are no servers for this cluster");
			run.Quit();
		}

		[Fact]
		public void SystemFolder()
		{
			using ConsoleRun run = new ConsoleRun();
			run.Type("getsf").Expect("UNC System Folder : \\\\localhost\\DalriviaSystem");
			run.Quit();
		}

		[Fact]
		public void ServicesStartStopAndRestart()
		{
			using ConsoleRun run = new ConsoleRun();
			run.Type("stops localhost image").Expect("---------------- Reply from Server -----------------\n" +
				"<Server Id=\"IS1\" Host=\"localhost\" Type=\"image\" Cluster=\"ClusterB\" State=\"Stopped\" />\n---");
			run.Type("starts localhost image").Expect("Id=\"IS1\" Host=\"localhost\" Type=\"image\" Cluster=\"ClusterB\" State=\"Running\"");
			run.Type("restarts localhost bridge").Expect("Id=\"BS1\" Host=\"localhost\" Type=\"bridge\" Cluster=\"ClusterA\" State=\"Running\"");
			run.Type("starts otherhost prod").Expect("CSystemException: There is no prod service on otherhost");
			// "Prod" fails the type check before any host lookup, so the type name is case
			// sensitive.
			run.Type("stops localhost Prod").Expect("Server type of Prod is not valid for this command!");
			run.Quit();
		}

		[Fact]
		public void ServerEventsReachTheListenerUntilItIsRemoved()
		{
			using ConsoleRun run = new ConsoleRun();
			// A restart raises events in a fixed order: shutdown pending, shutdown, start pending,
			// a message, active, and only then the reply.
			run.Type("lser", "restarts localhost prod").Expect("on Server Shutdown Pending (Server Id) -----------------\nPS1");
			run.Expect("on Server Shutdown (Server Id) -----------------\nPS1");
			run.Expect("on Server Start Pending (Server Id) -----------------\nPS1");
			run.Expect("ServerId = PS1, message = ");
			run.Expect("on Server Active (xml) -----------------\n<Server Id=\"PS1\"");
			run.Expect("Reply from Server");
			// With the listener removed, no "on Server" text may come before the reply.
			Assert.DoesNotContain("on Server", run.Type("remlser", "restarts localhost prod").Expect("Reply from Server"));
			run.Quit();
		}

		[Fact]
		public void ClusterEventsAndALostConnectionReachTheSystemListener()
		{
			using ConsoleRun run = new ConsoleRun();
			run.Type("lsys", "stops localhost image").Expect("Cluster Deleted -----------------\nClusterB");
			run.Type("starts localhost image").Expect("Cluster Created -----------------\nClusterB");
			Assert.DoesNotContain("Cluster Deleted", run.Type("remlsys", "stops localhost image").Expect("Reply from Server"));
			// The listener is added again, and the connection is confirmed before Ems is stopped.
			run.Type("lsys", "isconn").Expect("True");
			run.Ems.Stop();
			run.Expect("on System Exception (message) -----------------\nDalrivia.Client.Api.Exception.CSystemException");
			// No Quit follows the lost connection; the using declaration disposes the run.
			run.Type("isconn").Expect("False");
		}

		[Fact]
		public void ServerRequestsPauseAndResume()
		{
			using ConsoleRun run = new ConsoleRun();
			run.Type("lser", "exec pause.xml").Expect("on Server Pause Pending (Server Id) -----------------\nPS1");
			run.Expect("on Server Pause (Server Id) -----------------\nPS1");
			run.Expect("Reply from Server PS1 -----------------\n<ServerReply ServerId=\"PS1\" Request=\"Pause\" State=\"Paused\" />");
			// The order is accepted while PS1 is paused, but it starts only after the resume, with
			// 0 copies done.
			run.Type("subo prodorder.xml").Expect("CProductionOrderDescription");
			run.Type("exec resume.xml").Expect("on Server Resume (Server Id) -----------------\nPS1");
			run.Expect("OrderId=\"P1\" State=\"InProcess\" Server=\"PS1\" CopiesDone=\"0\"");
			// The variant names a server that does not exist, and the stopped PS1 gives the same
			// error.
			run.Type("exec " + ConsoleRun.Variant("pause.xml", "PS1", "XS9")).Expect("CSystemException: Server XS9 is unknown or stopped");
			run.Type("stops localhost prod", "exec pause.xml").Expect("CSystemException: Server PS1 is unknown or stopped");
			run.Quit();
		}

		[Fact]
		public void SynchronousTimeout()
		{
			using ConsoleRun run = new ConsoleRun();
			// 100 ms is too short for the resume reply, and a non-numeric value is refused before
			// it is used.
			run.Type("execto 100", "exec resume.xml").Expect("CSystemException: No reply to execute within 100 ms");
			run.Type("execto soon").Expect("FormatException");
			run.Type("execto 5000", "exec resume.xml").Expect("<ServerReply ServerId=\"PS1\" Request=\"Resume\" State=\"Running\" />");
			run.Quit();
		}
	}
}
