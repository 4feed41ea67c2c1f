/*
 * Runs an interactive console that drives the client API. Main calls startUp, which initializes
 * CSystemManager and either starts up or connects. processCommands then reads lines, and
 * processCommand dispatches on the first token. The current line is held in the shared tok
 * tokenizer, and each handler pulls its own arguments from it in order. The isSDA flag, set at
 * startup and by the connect and startup commands, decides whether quitting shuts down or
 * disconnects. Order files are read both as raw text for the API and through a DTD-validating
 * reader that builds a COrderDescription, and the listener classes print the statuses and events
 * the API delivers.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using Dalrivia.Client.Api;
using Dalrivia.Client.Api.Exception;

namespace Dalrivia.Test.Client.Api
{
	/// <summary>Interactive console for exercising the client API.</summary>
	class MApiTest
	{
		/// <summary>
		/// Server type codes passed as the int type argument to GetClusters, StartServiceW,
		/// StopService and RestartService. getClusters maps only prod and image, and TYPE_EMS can
		/// only be reached from the stops and restarts commands.
		/// </summary>
		private const int TYPE_IMAGE_SERVER = 0;
		private const int TYPE_PRODUCTION_SERVER = 1;
		private const int TYPE_BRIDGE_SERVER = 2;
		private const int TYPE_EMS = 3;

		/// <summary>
		/// Shutdown mode codes produced by parseShutdown and handed to CSystemManager.Shutdown.
		/// SHUTDOWN_IMMEDIATELY is also the result when the option is missing or unrecognized.
		/// </summary>
		private const int SHUTDOWN_IMMEDIATELY = 0;
		private const int SHUTDOWN_CANCEL = 1;
		private const int SHUTDOWN_CANCEL_ABORT = 2;
		private const int SHUTDOWN_FINISH = 3;

		/// <summary>
		/// True when the session was opened through Startup rather than Connect. startUp, startup
		/// and connect set it, and shutDown reads it to choose between Shutdown and Disconnect when
		/// quitting.
		/// </summary>
		bool isSDA = false;

		public void processCommands()
		{
			// Only the quit command leaves the loop, through Environment.Exit; the end of the input
			// quits in the same way.
			while (true)
			{   
				Console.Write("\n> ");

				try 
				{
					string line = Console.In.ReadLine();
					// ReadLine returns null at the end of input, so a closed or redirected stdin
					// runs the quit path instead of looping on null.
					if(line == null)
						line = "q";
					processCommand(line);		
				} 
				catch(Exception e) 
				{
					// Anything escaping processCommand is printed and the prompt returns, so one
					// failing line does not end the session.
					Console.WriteLine(e);
				}
			}
		}

		// some command variables
		string lastLine; 
		/// <summary>
		/// Tokens of the current command line. The dispatcher consumes the command word, and each
		/// handler then calls MoveNext for its own arguments strictly left to right. Tokens a
		/// handler never asks for are ignored.
		/// </summary>
		StringTokenizer tok;

		private void processCommand(string line)
		{
			// j replays the previous non-j line, and lastLine is never set to j itself, so
			// repeated j keeps replaying the same command. With no earlier line, j is tokenized as
			// it stands and ends in Bad command.
			if(line.Equals("j"))
			{
				if(lastLine != null)
					line = lastLine;

				tok = new StringTokenizer(line);
				Console.WriteLine("> " + line);
			} 
			else
			{
				lastLine = line;
				tok = new StringTokenizer(line);
			}
			
			
			// Split keeps empty pieces, so an empty line yields one empty token that matches no
			// command. Double spaces likewise produce empty argument tokens.
			if(tok.MoveNext())
			{
				try
				{
					string cmd = tok.Current;
					if(cmd.Equals("connect"))
					{
						connect();
					} 
					else if(cmd.Equals("disconnect"))
					{
						disconnect();
					}
					else if(cmd.Equals("startup"))
					{
						startup();
					} 
					else if(cmd.Equals("shutdown"))
					{
						shutdown();
					} 
					else if(cmd.Equals("isconn"))
					{
						isConnected();
					} 
					else if(cmd.Equals("subo")) 
					{
						submit();
					} 
					else if(cmd.Equals("subod")) 
					{
						submitNoOD();
					} 
					else if(cmd.Equals("cano"))
					{
						cancel();
					}
					else if(cmd.Equals("canpo"))
					{
						cancelPending();
					}
					else if(cmd.Equals("reco")) 
					{
						recoverOrder();
					}
					else if(cmd.Equals("recs")) 
					{
						recoverStatuses();
					}
					else if(cmd.Equals("stopo")) 
					{
						stop();
					} 
					else if(cmd.Equals("getc")) 
					{
						getClusters();
					} 
					else if(cmd.Equals("getcs")) 
					{
						getClusterServers();
					} 
					else if(cmd.Equals("lser")) 
					{
						listenForServers();
					} 
					else if(cmd.Equals("lsys")) 
					{
						listenForSystemStatus();
					} 
					else if(cmd.Equals("remlser")) 
					{
						removeServerListener();
					} 
					else if(cmd.Equals("remlsys")) 
					{
						removeSystemListener();
					} 
					else if(cmd.Equals("exec")) 
					{
						executeServerRequest();
					} 
					else if(cmd.Equals("getsf"))
					{
						getSystemFolder();
					}
					else if(cmd.Equals("starts"))
					{
						startService();
					}
					else if(cmd.Equals("stops"))
					{
						stopService();
					}
					else if(cmd.Equals("restarts"))
					{
						restartService();
					}
					else if(cmd.Equals("execto"))
					{
						setSynchTimeout();
					}
					else if(cmd.Equals("useii"))
					{
						useInternalImaging();
					}
					else if(cmd.Equals("oip"))
					{
						numOrdersInProcess();
					}
					else if(cmd.Equals("h") || cmd.Equals("help") || cmd.Equals("?"))
					{
						showHelp();
					} 
					else if(cmd.Equals("q") || cmd.Equals("Q") || cmd.Equals("quit"))
					{
						// shutDown reads an optional shutdown mode from the remaining tokens, as
						// in q finish. The process then exits with -1 whether or not shutDown
						// succeeded.
						shutDown();
						System.Environment.Exit(-1);
					} 
					else 
					{
						Console.WriteLine("Bad command!");
					}
				} 
				catch(Exception e) 
				{
					Console.WriteLine(e);
				}
			}
		}

		private void connect()
		{
			if(!tok.MoveNext())
				throw new Exception("Need to specify client ID!");

			string clientId = tok.Current;
			string host = null;
			string port = null;
			if(tok.MoveNext())
				host = tok.Current;
			
			if(tok.MoveNext())
				port = tok.Current;

			// With only a client ID, the one-argument Connect is used. A host given without a port
			// passes port as null.
			if(host == null)
				CSystemManager.GetInstance().Connect(clientId);
			else
				CSystemManager.GetInstance().Connect(clientId, host, port);

			// Marks the session as messaging, so quitting calls Disconnect rather than Shutdown.
			isSDA = false;
		}

		private void isConnected()
		{
			Console.WriteLine(CSystemManager.GetInstance().Connected);
		}
		
		private void startup()
		{
			if(!tok.MoveNext())
				throw new Exception("Need to specify client ID!");

			string clientId = tok.Current;

			CSystemManager.GetInstance().Startup(clientId);
			// Marks the session as SDA, so quitting calls Shutdown with the parsed mode.
			isSDA = true;
		}
		
		private void disconnect()
		{
			CSystemManager.GetInstance().Disconnect();
		}
		
		private void shutdown()
		{
			// The mode token is optional; parseShutdown maps a missing one to
			// SHUTDOWN_IMMEDIATELY.
			int type = parseShutdown();
			CSystemManager.GetInstance().Shutdown(type);
		}
		
		private void submit()
		{
			string fileName = getFileName();
			string text = readText(fileName);
			// The file is used twice: its raw text is submitted, and the same file is parsed into
			// the description that goes with it.
			COrderDescription desc = getOrderDescription(fileName);

			// Any further token, whatever its text, selects the non-durable SubmitOrder, and no
			// further token submits durably. Example: subo order.xml x is non-durable, while subo
			// order.xml is durable. A trailing space also yields an empty token and so counts.
			bool nonDurable = tok.MoveNext();
			if(nonDurable) 
				COrderManager.GetInstance().SubmitOrder(desc, text, new TestOrderStatusListener(fileName));
			else 
				COrderManager.GetInstance().SubmitDurableOrder(desc, text, new TestOrderStatusListener(fileName));
			Console.WriteLine(desc);
		}

		private void submitNoOD() 
		{
			string fileName = getFileName();
			string text = readText(fileName);
			// Uses the same durable or non-durable rule as submit, but the API builds and returns
			// the description itself, which is then printed.
			bool nonDurable = tok.MoveNext();
			COrderDescription desc = null;
			if(nonDurable) 
				desc = COrderManager.GetInstance().SubmitOrder(text, new TestOrderStatusListener(fileName));
			else 
				desc = COrderManager.GetInstance().SubmitDurableOrder(text, new TestOrderStatusListener(fileName));
			Console.WriteLine(desc);
		}
		
		private void cancel()
		{
			string fileName = getFileName();
			COrderDescription desc = getOrderDescription(fileName);

			// Any token after the file name requests aborting the current order; cano order.xml
			// alone passes false.
			bool abortCurrent = tok.MoveNext();
			bool IsCanceled = COrderManager.GetInstance().CancelOrder(desc, abortCurrent);

			Console.WriteLine("cancelling pending order from a queue succeeded : " + IsCanceled);
			Console.WriteLine(desc);
		}

		private void cancelPending()
		{
			string fileName = getFileName();
			COrderDescription desc = getOrderDescription(fileName);

			bool IsCanceled = COrderManager.GetInstance().CancelPendingOrder(desc);
			Console.WriteLine("cancelling pending order from a queue succeeded : " + IsCanceled);
			Console.WriteLine(desc);
		}
		
		private void recoverOrder()
		{
			string fileName = getFileName();
			COrderDescription desc = getOrderDescription(fileName);

			// Recovered statuses are printed under the file name, exactly as for a submitted
			// order.
			COrderManager.GetInstance().RecoverOrder(desc, new TestOrderStatusListener(fileName));
			Console.WriteLine(desc);
		}
		
		private void recoverStatuses()
		{
			COrderManager.GetInstance().ReceiveRecoveredStatuses();
		}
		
		private void stop()
		{
			string fileName = getFileName();
			COrderDescription desc = getOrderDescription(fileName);
			
			COrderManager.GetInstance().StopListeningForOrder(desc);
			Console.WriteLine(desc);
		}
		
		private void getClusters()
		{
			if(!tok.MoveNext())
				throw new Exception("Need to specify serverType!");

			string serverType = tok.Current;
			int type = -1;
			// Only Prod/prod and Image/image prefixes are mapped here. Any other text leaves type
			// at -1, which is passed to GetClusters unchanged.
			if(serverType.StartsWith("Prod") ||
				serverType.StartsWith("prod"))
				type = TYPE_PRODUCTION_SERVER;
			else if(serverType.StartsWith("Image") ||
				serverType.StartsWith("image"))
				type = TYPE_IMAGE_SERVER;
			
			IList clusters = CSystemManager.GetInstance().GetClusters(type);
			Console.WriteLine("Clusters:");
			
			// Each element of the returned list is cast to string, so a non-string element throws
			// InvalidCastException.
			IEnumerator i = clusters.GetEnumerator();
			while(i.MoveNext())
			{
				string s = (string) i.Current;
				Console.WriteLine("   " + s);
			}
		}

		private void getClusterServers()
		{
			if(!tok.MoveNext())
				throw new Exception("Need to specify clusterName!");

			string clusterName = tok.Current;

			if(!tok.MoveNext())
				throw new Exception("Need to specify whether to get Bridge Servers or not!");

			string withBridgeServerString = tok.Current;
			bool withBridgeServer = false;
			// Only the exact token true enables bridge servers; True, yes or 1 all count as false.
			if(withBridgeServerString.Equals("true"))
				withBridgeServer = true;

			IList servers = CSystemManager.GetInstance().GetClusterServers(
				clusterName, withBridgeServer);

			// An empty list prints this message, and the loop below then prints nothing.
			if(servers.Count == 0)
			{
				Console.WriteLine("There are no servers for this cluster");
			}

			IEnumerator i = servers.GetEnumerator();
			while(i.MoveNext())
			{
				string s = (string) i.Current;
				Console.WriteLine(s);
			}
		}
		
		private void listenForServers()
		{
			CServerManager.GetInstance().ListenForServerEvents(new TestServerListener());
		}

		private void listenForSystemStatus()
		{
			CSystemManager.GetInstance().ListenForSystemStatus(new TestSystemListener());
		}

		private void removeServerListener()
		{
			CServerManager.GetInstance().RemoveServerEventListener();
		}

		private void removeSystemListener()
		{
			CSystemManager.GetInstance().RemoveSystemListener();
		}

		private void executeServerRequest()
		{
			string fileName = getFileName();
			string text = readText(fileName);
			// The target server ID is taken from the request text itself rather than from the
			// command line.
			string serverId = getServerId(text);
			string response = CServerManager.GetInstance().ExecuteServerRequest(serverId, text);
			Console.WriteLine("\n---------------- Reply from Server " + serverId + " -----------------");
			Console.WriteLine(response);
			Console.WriteLine("-----------------------------------------------------");
		}

		private void getSystemFolder()
		{
			string sysFolder = CSystemManager.GetInstance().GetUncSystemFolder();
			Console.WriteLine("UNC System Folder : " + sysFolder);
		}

		private void startService()
		{
			if(!tok.MoveNext())
				throw new Exception("Need to specify host!");

			string host = tok.Current;

			if(!tok.MoveNext())
				throw new Exception("Need to specify serverType!");

			string serverType = tok.Current;
			int type = -1;
			// Capitalized or lowercase prefixes are accepted for prod, image and bridge. Anything
			// else, ems included, throws, so starts never sends TYPE_EMS.
			if(serverType.StartsWith("Prod") ||
				serverType.StartsWith("prod"))
				type = TYPE_PRODUCTION_SERVER;
			else if(serverType.StartsWith("Image") ||
				serverType.StartsWith("image"))
				type = TYPE_IMAGE_SERVER;
			else if(serverType.StartsWith("Bridge") ||
				serverType.StartsWith("bridge"))
				type = TYPE_BRIDGE_SERVER;
			else
				throw new Exception("Server type of " + serverType + " is not valid for this command!");

			string retVal = CServerManager.GetInstance().StartServiceW(host, type);

			Console.WriteLine("\n---------------- Reply from Server -----------------");
			// A null reply prints only the empty frame.
			if(retVal != null)
				Console.WriteLine(retVal);
			Console.WriteLine("-----------------------------------------------------");
		}

		private void stopService()
		{
			if(!tok.MoveNext())
				throw new Exception("Need to specify host!");

			string host = tok.Current;

			if(!tok.MoveNext())
				throw new Exception("Need to specify serverType!");

			string serverType = tok.Current;
			int type = -1;
			// These prefix checks are case-sensitive and lowercase only, and ems is accepted in
			// addition to prod, image and bridge.
			if(serverType.StartsWith("prod"))
				type = TYPE_PRODUCTION_SERVER;
			else if(serverType.StartsWith("image"))
				type = TYPE_IMAGE_SERVER;
			else if(serverType.StartsWith("bridge"))
				type = TYPE_BRIDGE_SERVER;
			else if(serverType.StartsWith("ems"))
				type = TYPE_EMS;
			else
				throw new Exception("Server type of " + serverType + " is not valid for this command!");

			string retVal = CServerManager.GetInstance().StopService(host, type);

			Console.WriteLine("\n---------------- Reply from Server -----------------");
			if(retVal != null)
				Console.WriteLine(retVal);
			Console.WriteLine("-----------------------------------------------------");
		}

		private void restartService()
		{
			if(!tok.MoveNext())
				throw new Exception("Need to specify host!");

			string host = tok.Current;

			if(!tok.MoveNext())
				throw new Exception("Need to specify serverType!");

			string serverType = tok.Current;
			int type = -1;
			// Uses the same lowercase prefix mapping as stopService, including ems.
			if(serverType.StartsWith("prod"))
				type = TYPE_PRODUCTION_SERVER;
			else if(serverType.StartsWith("image"))
				type = TYPE_IMAGE_SERVER;
			else if(serverType.StartsWith("bridge"))
				type = TYPE_BRIDGE_SERVER;
			else if(serverType.StartsWith("ems"))
				type = TYPE_EMS;
			else
				throw new Exception("Server type of " + serverType + " is not valid for this command!");

			string retVal = CServerManager.GetInstance().RestartService(host, type);

			Console.WriteLine("\n---------------- Reply from Server -----------------");
			if(retVal != null)
				Console.WriteLine(retVal);
			Console.WriteLine("-----------------------------------------------------");
		}

		private void setSynchTimeout()
		{
			if(!tok.MoveNext()) 
				throw new Exception("Need to specify a timeout value!");

			// Int32.Parse throws on non-numeric input, in which case SetSynchronousTimeout is not
			// called and the exception is printed by the dispatcher.
			int timeout = Int32.Parse(tok.Current);
			CSystemManager.GetInstance().SetSynchronousTimeout(timeout);
		}

		private void useInternalImaging()
		{
			if(!tok.MoveNext()) 
				throw new Exception("Need to specify [true|false]!");

			// Boolean.Parse accepts true or false in any letter case and throws on anything else.
			bool useInternalImaging = Boolean.Parse(tok.Current);
			COrderManager.GetInstance().UseInternalImaging(useInternalImaging);
		}

		private void numOrdersInProcess()
		{
			int numInProcess = COrderManager.GetInstance().NumOrdersInProcess();
			Console.WriteLine("There are " + numInProcess + " orders in process");
		}

		private void showHelp()
		{
			Console.WriteLine("Usage: ClientApiTestJ <clientId> [eMS host] [eMS port]");
			Console.WriteLine("   eMS host and eMS port are optional, defaults are \"localhost\" and \"2506\"\n");
			Console.WriteLine("   help, h, or ? -- prints out this help message");
			Console.WriteLine("   quit, q, or Q -- shuts down this client");
			Console.WriteLine("       options: [immed (default) | cancel | cancel_abort | finish]");
			Console.WriteLine("   connect - call connect()");
			Console.WriteLine("       options: <clientId> [eMS host] [eMS port]");
			Console.WriteLine("   startup - call startup()");
			Console.WriteLine("       options: <clientId>");
			Console.WriteLine("   isconn - call isConnected()");
			Console.WriteLine("   shutdown - call shutdown()");
			Console.WriteLine("       options: [immed (default) | cancel | cancel_abort | finish]");
			Console.WriteLine("   disconnect - call disconnect()");
			Console.WriteLine("   subo -- submit order");
			Console.WriteLine("       options: <xmlOrderFile> nonDurable");
			Console.WriteLine("   subod -- submit order (without OrderDescription)");
			Console.WriteLine("       options: <xmlOrderFile> nonDurable");
			Console.WriteLine("   cano -- cancel order");
			Console.WriteLine("        options: <xmlOrderFile> abortCurrent");
			Console.WriteLine("   canpo -- cancel pending order");
			Console.WriteLine("        options: <xmlOrderFile>");
			Console.WriteLine("   reco -- recover order");
			Console.WriteLine("        options: <xmlOrderFile>");
			Console.WriteLine("   recs -- receive recovered statuses");
			Console.WriteLine("   stopo -- stop listening for order");
			Console.WriteLine("       options: <xmlOrderFile>");
			Console.WriteLine("   getc -- get clusters for a certain type");
			Console.WriteLine("       options: <serverType>");
			Console.WriteLine("   getcs -- get servers for certain clusters");
			Console.WriteLine("       options: <clusterName> <withBridgeServers[true|false]>");
			Console.WriteLine("   lser -- set listener to listen for server information");
			Console.WriteLine("   lsys -- set listener to listen for system status");
			Console.WriteLine("   remlser -- remove listener for server information");
			Console.WriteLine("   remlsys -- remove listener for system status");
			Console.WriteLine("   exec -- execute server request");
			Console.WriteLine("       options: <ServerRequest xml file>");
			Console.WriteLine("   starts -- start a service on a machine");
			Console.WriteLine("       options: <host> <serverType [image|prod|bridge|ems]");
			Console.WriteLine("   stops -- stops a service on a machine");
			Console.WriteLine("       options: <host> <serverType [image|prod|bridge|ems]");
			Console.WriteLine("   useii -- use internal imaging");
			Console.WriteLine("       options: <true|false>");
			Console.WriteLine("   oip -- how many orders are currently in process?");
			Console.WriteLine("   restarts -- restarts a service on a machine");
			Console.WriteLine("       options: <host> <serverType [image|prod|bridge|ems]");
			Console.WriteLine("   execto -- set the timeout in milliseconds for synch request");
			Console.WriteLine("       options: <timeout>");
		}
		
		/// <summary>
		/// Parses the program arguments as clientId [host|SDA] [port]. Examples: client1 connects
		/// to localhost:2506, client1 SDA calls Startup, and client1 hostA 3000 connects to
		/// hostA:3000. It returns -1 on a missing ID or any failure, so Main exits before reading
		/// commands.
		/// </summary>
		private int startUp(string[] args) {
			if(args.Length < 1) {
				Console.WriteLine("Need to provide a clientId!");
				return -1;
			}

			try {
				string clientId, host, port;
				clientId = args[0];

				host = "localhost";
				port = "2506";

				if(args.Length > 1)
				{
					// SDA in the host position switches to Startup, and any later argument is
					// ignored.
					if(args[1].Equals("SDA")) 
					{
						isSDA = true;
					} 
					else
					{
						host = args[1];

						if(args.Length > 2)
						{
							if(args[1].Equals("SDA"))
							{
								isSDA = true;
							} 
							else
							{
								port = args[2];
							}
						}
					}
				}

				// Initialize runs before any GetInstance call here or in the commands; shutDown
				// later pairs it with RemoveInstance and Terminate.
				CSystemManager.Initialize();
				if(isSDA) {
					Console.WriteLine("Using SDA");
					Console.Write("Starting up with client id '" + clientId + "'... ");
					CSystemManager.GetInstance().Startup(clientId);
					Console.WriteLine("Started.");
				} else {
					Console.WriteLine("Using Messaging");
					Console.Write("Connecting with client id '" + clientId + "' to broker on '" + 
						host + ":" + port + "'... ");
					CSystemManager.GetInstance().Connect(clientId, host, port);
					Console.WriteLine("Connected.");
				}

				return 0;
			} 
			catch(Exception e) {
				Console.WriteLine(e);
				return -1;
			}
		}

		/// <summary>
		/// Ends the session in the mode recorded by isSDA, then releases the manager with
		/// RemoveInstance followed by Terminate. Errors are printed rather than rethrown, so the
		/// caller still reaches its exit.
		/// </summary>
		private void shutDown() {
			try {
				int type = parseShutdown();
				if(isSDA) {
					Console.WriteLine("Shutting down ...");
					CSystemManager.GetInstance().Shutdown(type);
				} else {
					Console.WriteLine("Disconnecting ...");
					CSystemManager.GetInstance().Disconnect();
				}

				CSystemManager.RemoveInstance();
				CSystemManager.Terminate();
				Console.WriteLine("Done.");
			} catch(Exception e) {
				Console.WriteLine(e);
			}	
		}

		/// <summary>
		/// Reads the next token, if any, as a prefix-matched mode: immed, cancel_abort, cancel or
		/// finish. Missing or unknown text yields SHUTDOWN_IMMEDIATELY, so q and q xyz behave
		/// alike.
		/// </summary>
		private int parseShutdown() {
			string shutdownOption = null;
			if(tok.MoveNext())
				shutdownOption = tok.Current;
			
			int shutdown = SHUTDOWN_IMMEDIATELY;
			if(shutdownOption != null) {
				if(shutdownOption.StartsWith("immed")) {
					shutdown = SHUTDOWN_IMMEDIATELY;
				} else if(shutdownOption.StartsWith("cancel_abort")) {
					shutdown = SHUTDOWN_CANCEL_ABORT;
				} else if(shutdownOption.StartsWith("cancel")) {
					shutdown = SHUTDOWN_CANCEL;
				} else if(shutdownOption.StartsWith("finish")) {
					shutdown = SHUTDOWN_FINISH;
				}
			}

			return shutdown;
		}
		
		// this iterates through Xml and builds an OrderDescription

		private COrderDescription getOrderDescription(string fileName) {
			// Stays null unless the root element is ImageOrder or ProductionOrder.
			COrderDescription desc = null;

			XmlTextReader r = new XmlTextReader(fileName);
      // Whitespace nodes are dropped, so Reader.Read inside an Action element lands directly on
      // its first child rather than on indentation.
      r.WhitespaceHandling = WhitespaceHandling.None;

      // Make this a validating reader
      // Disposed however the method is left, so a file that fails to read is still closed.
      using XmlValidatingReader Reader = new XmlValidatingReader(r);
      Reader.ValidationType = ValidationType.DTD;
      // With a handler attached, DTD validation problems go to TestValidationHandler instead of
      // being thrown, so an invalid file is still read to the end.
      Reader.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(TestValidationHandler);
      
      // MoveToContent skips the declaration and DOCTYPE, leaving the reader on the root element
      // whose name selects the description subtype.
      Reader.MoveToContent();

      if (Reader.Name.Equals("ImageOrder") &&
				( Reader.NodeType == XmlNodeType.Element ))
			{
				desc = new CImageOrderDescription();
      }
			else if (Reader.Name.Equals("ProductionOrder") &&
				( Reader.NodeType == XmlNodeType.Element ))
			{
				desc = new CProductionOrderDescription();
			}

      // Read the attributes.
      desc.OrderId = Reader.GetAttribute("OrderId");
      desc.ClientId = Reader.GetAttribute("ClientId");
			// Originator is assigned only when the attribute is present; otherwise the description
			// keeps whatever value it already had.
			if(Reader.GetAttribute("Originator") != null)
				desc.Originator = Reader.GetAttribute("Originator");

      desc.Priority = Reader.GetAttribute("Priority");
      // A ProductionOrder root must carry a numeric Copies attribute; Int32.Parse throws if it is
      // absent or not a number.
      if(desc is CProductionOrderDescription)
      {
        ((CProductionOrderDescription)desc).Copies = Int32.Parse(Reader.GetAttribute("Copies"));
      }

			bool firstAction = true;
      // Walks every remaining node in document order. A later Target, InOut or Media element
      // overwrites the values taken from an earlier one.
      while (Reader.Read())
      {
        if (Reader.Name.Equals("Target") && 
					( Reader.NodeType == XmlNodeType.Element ))
        {
          desc.TargetCluster = Reader.GetAttribute("Cluster");
          desc.TargetServer =  Reader.GetAttribute("Server");
					
					if(desc is CProductionOrderDescription)
					{
						((CProductionOrderDescription)desc).TargetLine = Reader.GetAttribute("Line");
					}
        }

				if(desc is CProductionOrderDescription)
				{
					CProductionOrderDescription pDesc = (CProductionOrderDescription) desc;

					if(Reader.Name.Equals("InOut") && ( Reader.NodeType == XmlNodeType.Element ))
					{
						pDesc.InputBin = Reader.GetAttribute("InputBin");
						if(Reader.GetAttribute("OutputMailslot") != null)
							pDesc.Mailslot = Reader.GetAttribute("OutputMailslot");
					} 
					else if(Reader.Name.Equals("Media") && ( Reader.NodeType == XmlNodeType.Element ))
					{
						pDesc.MediaType = Reader.GetAttribute("Type");
						pDesc.MediaSize = Reader.GetAttribute("Size");
					} 
					else if(Reader.Name.Equals("Action") && ( Reader.NodeType == XmlNodeType.Element ))
					{
						// Only the first Action element counts: the reader steps onto its first
						// child and uses that node's name. Example: <Action><Staple/></Action>
						// sets Action to Staple.
						if(firstAction) 
						{
							Reader.Read();
							pDesc.Action = Reader.Name;
							firstAction = false;
						}
					}
				}
      }
      
      Reader.Close();      

			return desc;
		}

		/// <summary>
		/// Prints each validation warning or error message and lets reading continue.
		/// </summary>
		private static void TestValidationHandler(object obj, System.Xml.Schema.ValidationEventArgs args)
		{
			System.Console.WriteLine(args.Message);
		}
		
		private string getFileName() {
			string fileName = null;
			if(!tok.MoveNext()) 
				throw new Exception("Need to specify a file name!");

			fileName = tok.Current;
			if(fileName == null) 
				throw new Exception("Need to specify a file name!");
			else
				return fileName;
		}

		/// <summary>
		/// Rebuilds the file line by line with \n after every line. CRLF endings therefore become
		/// \n, a final newline is always present, and an empty file gives an empty string.
		/// </summary>
		private string readText(string fileName)
		{
			StreamReader sr;
			sr = File.OpenText(fileName);

			string line;
			string text = "";
			while((line = sr.ReadLine()) != null) 
			{
				text += line;
				text += "\n";
			}

			sr.Close();

			return text;
		}

		private string getServerId(string xmlRequest)
		{
			// Unlike the default tokenizer, = and the double quote are also delimiters, so an
			// attribute name and its value split apart.
			char[] delimiters = {' ', '\t', '\n', '\r', '\f', '=', '"'};
			StringTokenizer tokTemp = new StringTokenizer(xmlRequest, delimiters);
			string element;
			// The first token equal to ServerId anywhere in the text is the one used.
			while(tokTemp.MoveNext())
			{
				element = tokTemp.Current;
				if(element.Equals("ServerId"))
					break;
			}
			// Splitting ServerId="S1" yields ServerId, an empty token between = and the quote, and
			// then S1, so two steps land on the value.
			tokTemp.MoveNext();
			tokTemp.MoveNext();
			return tokTemp.Current;
		}

		//The main entrypoint.
		static void Main(string[] args)
		{
			MApiTest test = new MApiTest();

			// startUp must succeed before the loop starts; on -1 the process exits without reading
			// any command.
			int ret = test.startUp(args);

			if(ret == -1)
				Environment.Exit(-1);

			test.processCommands();
		}

	} // end of class MApiTest

	/// <summary>StringTokenizer implementation of IEnumerable, splitting by 
	/// default on whitespace; other delimiters can be given to the 
	/// second constructor.</summary>
	public class StringTokenizer : IEnumerable
	{
		/// <summary>
		/// Pieces from String.Split, including empty ones between adjacent delimiters. They are
		/// fixed for the tokenizer's lifetime.
		/// </summary>
		private string[] elements;
		/// <summary>
		/// Cursor behind the tokenizer's own MoveNext, Current and Reset. GetEnumerator hands out
		/// separate cursors that never move this one.
		/// </summary>
		private TokenEnumerator iter;

		/// <summary>Creates a StringTokenizer object with the given delimiters which are
		/// used to define how the given input string is tokenized.</summary>
		public StringTokenizer(string source, char[] delimiters) 
		{
			elements = source.Split(delimiters);
			iter = new TokenEnumerator(this);
		}

		/// <summary>Defaults to using ' ', '\t', '\n', '\r', and '\f' as the delimiters
		/// to separate the given input string into tokens.</summary>
		public StringTokenizer(string source) 
		{
			char[] delimiters = {' ', '\t', '\n', '\r', '\f'};
			elements = source.Split(delimiters);
			iter = new TokenEnumerator(this);
		}
	
		public TokenEnumerator GetEnumerator()
		{
			return new TokenEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new TokenEnumerator(this);
		}

		/// <summary>Easier intialization - no need to get an enumerator object first.</summary>
		public bool MoveNext()
		{
			return iter.MoveNext();
		}
		
		/// <summary>Reset to beginning of list.</summary>
		public void Reset()
		{
			iter.Reset();
		}

		public string Current
		{
			get
			{
				return iter.Current;
			}
		}

		public class TokenEnumerator : IEnumerator
		{
			private StringTokenizer tokenizer;
			private int position = -1;

			public TokenEnumerator(StringTokenizer tokenizer)
			{
				this.tokenizer = tokenizer;
			}

			public bool MoveNext()
			{
				// Advances up to the last element and then returns false without moving, so
				// Current keeps returning the last token after the end.
				if (position < tokenizer.elements.Length - 1)
				{
					position++;
					return true;
				}
			
				return false;
			}

			public void Reset()
			{
				position = -1;
			}

			public string Current
			{
				get
				{
					// Before the first MoveNext or after Reset, position is -1 and this throws
					// IndexOutOfRangeException.
					return tokenizer.elements[position];
				}
			}

			object IEnumerator.Current
			{
				get
				{
					return tokenizer.elements[position];
				}
			}
		}
	}
	
	public class TestOrderStatusListener : IOrderStatusListener
	{
		/// <summary>
		/// Label printed above each status; every use above passes the order file name.
		/// </summary>
		private string text;

		public TestOrderStatusListener(string text)
		{
			this.text = text;
		}

		/// <summary>
		/// Called by the API for each order status; prints the status XML framed by the label.
		/// </summary>
		public void OnStatus(string xmlOrderStatus)
		{
			Console.WriteLine();
			Console.WriteLine("--- " + text);
			Console.WriteLine(xmlOrderStatus);
			Console.WriteLine();
		}
	}

	/// <summary>
	/// Prints each server event delivered once lser registers it, until remlser removes it.
	/// </summary>
	public class TestServerListener : IServerEventListener
	{
		public void OnServerActive(string serverInfo) 
		{
			Console.WriteLine("\n---------------- on Server Active (xml) -----------------");
			Console.WriteLine(serverInfo);
			Console.WriteLine("-----------------------------------------------------");
		}

		public void OnServerShutdown(string serverId) 
		{
			Console.WriteLine("\n---------------- on Server Shutdown (Server Id) -----------------");
			Console.WriteLine(serverId);
			Console.WriteLine("-----------------------------------------------------");
		}

		public void OnServerAlert(string xmlAlert) 
		{
			Console.WriteLine("\n---------------- on Server Alert (xml)-----------------");
			Console.WriteLine(xmlAlert);
			Console.WriteLine("-----------------------------------------------------");
		}
		
		public void OnServerDialogAcknowledged(string serverId, string dialogId)
		{
			Console.WriteLine("\n---------------- on Dialog Acknowledged (serverId, dialogId)-----------------");
			Console.WriteLine("ServerId = " + serverId + ", DialogId = " + dialogId);
			Console.WriteLine("-----------------------------------------------------");
		}
		
		public void OnServerResume(string serverId)
		{
			Console.WriteLine("\n---------------- on Server Resume (Server Id) -----------------");
			Console.WriteLine(serverId);
			Console.WriteLine("-----------------------------------------------------");
		}

		public void OnServerPause(string serverId)
		{
			Console.WriteLine("\n---------------- on Server Pause (Server Id) -----------------");
			Console.WriteLine(serverId);
			Console.WriteLine("-----------------------------------------------------");
		}
		
		public void OnServerPausePending(string serverId)
		{
			Console.WriteLine("\n---------------- on Server Pause Pending (Server Id) -----------------");
			Console.WriteLine(serverId);
			Console.WriteLine("-----------------------------------------------------");
		}

		public void OnServerShutdownPending(string serverId)
		{
			Console.WriteLine("\n---------------- on Server Shutdown Pending (Server Id) -----------------");
			Console.WriteLine(serverId);
			Console.WriteLine("-----------------------------------------------------");
		}

		public void OnServerStartPending(string serverId)
		{
			Console.WriteLine("\n---------------- on Server Start Pending (Server Id) -----------------");
			Console.WriteLine(serverId);
			Console.WriteLine("-----------------------------------------------------");
		}
		
		public void OnServerStartupMessage(string serverId, string message)
		{
			Console.WriteLine("\n---------------- on Server Start Pending (Server Id) -----------------");
			Console.WriteLine("ServerId = " + serverId + ", message = " + message);
			Console.WriteLine("-----------------------------------------------------");
		}
	}

	/// <summary>
	/// Prints system events once lsys registers it. The cluster callbacks print only the cluster
	/// name and ignore serverType.
	/// </summary>
	public class TestSystemListener : ISystemListener
	{
		public void OnSystemException(CSystemException e)
		{
			Console.WriteLine("\n---------------- on System Exception (message) -----------------");
			Console.WriteLine(e);
			Console.WriteLine("------------------------------------------------");
		}

		public void OnClusterCreated(string cluster, int serverType)
		{
			Console.WriteLine("\n---------------- Cluster Created -----------------");
			Console.WriteLine(cluster);
			Console.WriteLine("------------------------------------------------");
		}

		public void OnClusterDeleted(string cluster, int serverType)
		{
			Console.WriteLine("\n---------------- Cluster Deleted -----------------");
			Console.WriteLine(cluster);
			Console.WriteLine("------------------------------------------------");
		}
	}
} // end of namespace Dalrivia.Test.Client.Api
