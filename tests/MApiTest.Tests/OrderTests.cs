/*
 * Drives the client console through order scenarios: each test opens a ConsoleRun, types commands
 * and waits for text in the console output, then quits. Type accepts several commands in one call
 * and hands back something whose Expect waits for a piece of output and returns the text read, so
 * one chain can both act and check. Later Expect calls resume where earlier ones stopped, which
 * lets a test follow an order from Pending through InProcess to its final state. WaitUntilDone
 * polls the in-process count so later steps start once earlier orders have finished.
 */
using System.Threading;
using Xunit;

namespace Dalrivia.Test.Client.Api
{
	public class OrderTests
	{
		[Fact]
		public void SubmittedOrdersRunToCompletion()
		{
			using ConsoleRun run = new ConsoleRun();
			// The first order is durable by default; the second is sent with nonDurable and still
			// reaches Completed, so the flag does not affect processing.
			run.Type("subo prodorder.xml").Expect("--- prodorder.xml\n<OrderStatus OrderId=\"P1\" State=\"Pending\"");
			run.Expect("CProductionOrderDescription: OrderId=P1, ClientId=c1");
			run.Expect("State=\"InProcess\" Server=\"PS1\" CopiesDone=\"1\" Copies=\"3\"");
			run.Expect("State=\"Completed\" Server=\"PS1\" CopiesDone=\"3\" Copies=\"3\"");
			run.Type("subo imageorder.xml nonDurable").Expect("--- imageorder.xml\n<OrderStatus OrderId=\"I1\" State=\"Pending\"");
			run.Expect("State=\"Completed\" Server=\"IS1\" CopiesDone=\"1\" Copies=\"1\"");
			run.Quit();
		}

		[Fact]
		public void SubmitReadsTheDescriptionFromTheOrder()
		{
			using ConsoleRun run = new ConsoleRun();
			run.Type("subod prodorder.xml nonDurable").Expect("CProductionOrderDescription: OrderId=P1, ClientId=c1, " +
				"Originator=operator, Priority=5, TargetCluster=ClusterA, TargetServer=, Copies=3, TargetLine=1, InputBin=1, " +
				"Mailslot=2, MediaType=CDR, MediaSize=700, Action=Burn");
			run.Expect("OrderId=\"P1\" State=\"Completed\"");
			run.Quit();
		}

		[Fact]
		public void OrderInProcessOrWithoutKnownTargetIsRefused()
		{
			using ConsoleRun run = new ConsoleRun();
			// Once the description is echoed, P1 is registered, so sending the same file again
			// hits the duplicate check.
			run.Type("subo prodorder.xml").Expect("CProductionOrderDescription");
			run.Type("subo prodorder.xml").Expect("CSystemException: Order P1 is already in process");
			// The variant passes a target cluster the system does not know, and the other passes
			// none, so neither order is added.
			run.Type("subo " + ConsoleRun.Variant("prodorder.xml", "ClusterA", "Nowhere")).Expect("Order P1 has an unknown target");
			run.Type("subo " + ConsoleRun.Variant("imageorder.xml", "Cluster=\"ClusterB\"", "")).Expect("Order I1 has no target");
			// Only the first P1 counts, because the three refused submissions add nothing.
			run.Type("oip").Expect("There are 1 orders in process");
			run.Quit();
		}

		[Fact]
		public void CancelPendingAndAbortInProcess()
		{
			using ConsoleRun run = new ConsoleRun();
			string second = ConsoleRun.Variant("prodorder.xml", "P1", "P2");
			// P1 takes the server first, so P2 is still pending when it is cancelled.
			run.Type("subo prodorder.xml", "subo " + second).Expect("OrderId=P2");
			run.Type("cano " + second).Expect("OrderId=\"P2\" State=\"Cancelled\"");
			run.Expect("succeeded : True");
			// P1 is already running, so both plain cancel commands report False; only abortCurrent
			// stops it, ending as Aborted.
			run.Type("canpo prodorder.xml").Expect("succeeded : False");
			run.Type("cano prodorder.xml").Expect("succeeded : False");
			run.Type("cano prodorder.xml abortCurrent").Expect("OrderId=\"P1\" State=\"Aborted\"");
			run.Expect("succeeded : True");
			run.Quit();
		}

		[Fact]
		public void StatusesOfADurableOrderAreKeptWhileNobodyListens()
		{
			using ConsoleRun run = new ConsoleRun();
			// Listening stops for both orders before they finish, so their final statuses arrive
			// while nobody is listening.
			run.Type("subo imageorder.xml", "subo prodorder.xml nonDurable", "stopo imageorder.xml", "stopo prodorder.xml");
			WaitUntilDone(run);
			string recovered = run.Type("reco imageorder.xml", "reco prodorder.xml", "recs", "oip").Expect("orders in process");
			Assert.Contains("OrderId=\"I1\" State=\"Completed\"", recovered);
			// The durable image order comes back as Completed, while the nonDurable P1 leaves no
			// trace.
			Assert.DoesNotContain("OrderId=\"P1\"", recovered);
			run.Quit();
		}

		[Fact]
		public void ANewConsoleOfTheClientRecoversItsDurableOrder()
		{
			using ConsoleRun first = new ConsoleRun();
			first.Type("subo prodorder.xml").Expect("CProductionOrderDescription");
			first.Quit();
			using ConsoleRun second = new ConsoleRun("c1 localhost {port}", first.Ems);
			WaitUntilDone(second);
			second.Type("reco prodorder.xml", "recs").Expect("OrderId=\"P1\" State=\"Completed\"");
			second.Quit();
		}

		[Fact]
		public void InternalImagingGoesWithLaterOrders()
		{
			using ConsoleRun run = new ConsoleRun();
			// "maybe" is not a boolean, so the setting is refused and stays false.
			run.Type("useii maybe").Expect("FormatException");
			run.Type("subo imageorder.xml").Expect("InternalImaging=\"false\"");
			// Waiting lets the first order finish before the flag changes, so only the next order
			// carries true.
			WaitUntilDone(run);
			run.Type("useii true", "subo imageorder.xml").Expect("InternalImaging=\"true\"");
			run.Quit();
		}

		[Theory]
		[InlineData("shutdown immed", "")]
		[InlineData("shutdown cancel", "P2\" State=\"Cancelled|P1\" State=\"Completed")]
		[InlineData("q cancel_abort", "P1\" State=\"Aborted|P2\" State=\"Cancelled")]
		[InlineData("q finish", "P1\" State=\"Completed|P2\" State=\"Completed")]
		public void ShutdownDealsWithTheOrdersAsItsModeSays(string command, string statuses)
		{
			using ConsoleRun run = new ConsoleRun("c1 SDA");
			// Two orders are queued: P1 runs while P2 waits, so each mode shows what happens to a
			// running order and to a pending one.
			run.Type("subo prodorder.xml", "subo " + ConsoleRun.Variant("prodorder.xml", "P1", "P2")).Expect("OrderId=P2");
			// isconn after the shutdown command makes the plain shutdown rows end with False.
			run.Type(command, "isconn");
			// For "shutdown immed" the statuses text is empty, and Split('|') yields one empty
			// string, so the loop runs once with an empty Expect and no final status is required.
			foreach(string status in statuses.Split('|'))
				run.Expect(status);
			// The q rows end at "Done." and the shutdown rows at the False from isconn; no further
			// final status may show up before that point.
			Assert.DoesNotMatch("Completed|Cancelled|Aborted", run.Expect(command.StartsWith("q") ? "Done." : "False"));
		}

		/// <summary>
		/// Tries at most 100 times with a 100 ms pause, about ten seconds, and then returns whether
		/// or not the count reached 0.
		/// </summary>
		private static void WaitUntilDone(ConsoleRun run)
		{
			// EndsWith checks the count just matched, since the returned text ends at the "orders
			// in process" it waited for.
			for(int i = 0; i < 100 && !run.Type("oip").Expect("orders in process").EndsWith("There are 0 orders in process"); i++)
				Thread.Sleep(100);
		}
	}
}
