// Stand-in for the eMS broker and the production, image and bridge servers that it commands: not the real eMS.
// It keeps the servers of system.xml and the orders that clients submit in memory, runs each order one copy a
// step, and talks with the client API over TCP, each message a list of strings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

namespace Ems
{
	public class EmsStandIn
	{
		/// <summary>The server types, each at the index of its type code.</summary>
		private static readonly string[] Types = { "image", "prod", "bridge", "ems" };
		private static readonly string[] None = new string[0];

		private class Server
		{
			public string Id, Host, Cluster;
			public int Type;
			public string State = "Running";
		}

		private class Order
		{
			public string Client, Id, Cluster, Server;
			public int Kind, Copies, CopiesDone;
			public bool Durable, InternalImaging;
			public string State = "Pending";
			public Server RunningOn;
			/// <summary>The connection that gets the statuses; while there is none, a durable order keeps them.</summary>
			public Connection Listener;
			public List<string> Kept = new List<string>();
		}

		private class Connection
		{
			public TcpClient Tcp;
			public BinaryWriter Writer;
			public string Client;
		}

		private readonly string uncSystemFolder;
		private readonly int stepTime;
		private readonly List<Server> servers = new List<Server>();
		private readonly List<Order> orders = new List<Order>();
		private readonly List<Connection> connections = new List<Connection>();
		private TcpListener listener;
		private Timer ticker;

		public EmsStandIn(string systemXml)
		{
			XElement system = XElement.Load(systemXml);
			uncSystemFolder = (string) system.Attribute("UncSystemFolder");
			stepTime = (int) system.Attribute("StepTime");
			foreach(XElement s in system.Elements("Server"))
			{
				servers.Add(new Server { Id = (string) s.Attribute("Id"), Host = (string) s.Attribute("Host"),
					Type = Array.IndexOf(Types, (string) s.Attribute("Type")), Cluster = (string) s.Attribute("Cluster") ?? "" });
			}
		}

		public int Port
		{
			get
			{
				return ((IPEndPoint) listener.LocalEndpoint).Port;
			}
		}

		/// <summary>Listens on the loopback port (0: a free one) and runs the orders in process a step at a time.</summary>
		public void Start(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			ticker = new Timer(Step, null, stepTime, stepTime);
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			ticker.Dispose();
			listener.Stop();
			lock(this)
			{
				foreach(Connection connection in connections)
					connection.Tcp.Close();
			}
		}

		/// <summary>Writes one message: the number of its strings, then each string.</summary>
		public static void Write(BinaryWriter writer, params string[] message)
		{
			lock(writer)
			{
				writer.Write(message.Length);
				foreach(string s in message)
					writer.Write(s ?? "");
				writer.Flush();
			}
		}

		public static string[] Read(BinaryReader reader)
		{
			string[] message = new string[reader.ReadInt32()];
			for(int i = 0; i < message.Length; i++)
				message[i] = reader.ReadString();
			return message;
		}

		private void Accept()
		{
			try
			{
				while(true)
				{
					TcpClient tcp = listener.AcceptTcpClient();
					new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
				}
			}
			catch(SocketException)
			{
				// Stop closed the listener.
			}
		}

		/// <summary>Answers a client's requests, each [number, name, values...], with [reply, number, ok|error, values...].</summary>
		private void Serve(TcpClient tcp)
		{
			Connection connection = new Connection { Tcp = tcp, Writer = new BinaryWriter(tcp.GetStream()) };
			lock(this)
				connections.Add(connection);
			try
			{
				BinaryReader reader = new BinaryReader(tcp.GetStream());
				while(true)
				{
					string[] request = Read(reader);
					List<string> reply = new List<string> { "reply", request[0], "ok" };
					try
					{
						lock(this)
							reply.AddRange(Handle(connection, request));
					}
					catch(Exception e)
					{
						reply[2] = "error";
						reply.Add(e.Message);
					}
					Write(connection.Writer, reply.ToArray());
				}
			}
			catch(Exception)
			{
				// The client went away, or Stop closed the connection.
			}
			lock(this)
			{
				connections.Remove(connection);
				foreach(Order order in orders.Where(o => o.Listener == connection))
					order.Listener = null;
			}
			tcp.Close();
		}

		private string[] Handle(Connection connection, string[] request)
		{
			switch(request[1])
			{
				case "hello":
					connection.Client = request[2];
					return None;
				case "clusters":
					return servers.Where(s => s.Type == Int32.Parse(request[2]) && s.State != "Stopped")
						.Select(s => s.Cluster).Distinct().ToArray();
				case "servers":
					return servers.Where(s => s.Cluster == request[2] && s.State != "Stopped" && (s.Type != 2 || request[3] == "True"))
						.Select(s => s.Id).ToArray();
				case "folder":
					return new string[] { uncSystemFolder };
				case "service":
					return new string[] { Service(request[2], request[3], Int32.Parse(request[4])) };
				case "execute":
					return new string[] { Execute(request[2], request[3]) };
				case "submit":
					Submit(connection, request);
					return None;
				case "cancel":
					bool cancelled = Cancel(Find(connection, request[2]), request[3] == "True");
					Dispatch();
					return new string[] { cancelled.ToString() };
				case "recover":
					Find(connection, request[2]).Listener = connection;
					return None;
				case "stop":
					Find(connection, request[2]).Listener = null;
					return None;
				case "recovered":
					foreach(Order order in orders.Where(o => o.Listener == connection))
					{
						foreach(string status in order.Kept)
							Send(connection, "status", order.Id, status);
						order.Kept.Clear();
					}
					return None;
				case "count":
					return new string[] { orders.Count(o => o.Client == connection.Client && Active(o)).ToString() };
				case "shutdown":
					Shutdown(Int32.Parse(request[2]));
					return None;
				default:
					throw new Exception("Unknown request " + request[1]);
			}
		}

		private string Service(string action, string host, int type)
		{
			Server server = servers.Find(s => s.Host == host && s.Type == type);
			if(server == null)
				throw new Exception("There is no " + Types[type] + " service on " + host);
			if(action != "start")
			{
				Broadcast("server", "OnServerShutdownPending", server.Id);
				SetState(server, "Stopped");
				Broadcast("server", "OnServerShutdown", server.Id);
			}
			if(action != "stop")
			{
				Broadcast("server", "OnServerStartPending", server.Id);
				Broadcast("server", "OnServerStartupMessage", server.Id, "Starting the " + Types[type] + " service on " + host);
				SetState(server, "Running");
				Broadcast("server", "OnServerActive", Describe(server));
				Dispatch();
			}
			return Describe(server);
		}

		/// <summary>The server answers after a step; Pause and Resume pause and resume it.</summary>
		private string Execute(string serverId, string xmlRequest)
		{
			Server server = servers.Find(s => s.Id == serverId && s.State != "Stopped");
			if(server == null)
				throw new Exception("Server " + serverId + " is unknown or stopped");
			string request = XElement.Parse(xmlRequest).Elements().First().Name.LocalName;
			if(request == "Pause")
				Broadcast("server", "OnServerPausePending", server.Id);
			// Nothing pulses this monitor: the wait is a step that lets go of the lock meanwhile.
			Monitor.Wait(this, stepTime);
			if(request == "Pause")
			{
				SetState(server, "Paused");
				Broadcast("server", "OnServerPause", server.Id);
			}
			else if(request == "Resume")
			{
				SetState(server, "Running");
				Broadcast("server", "OnServerResume", server.Id);
				Dispatch();
			}
			return new XElement("ServerReply", new XAttribute("ServerId", server.Id), new XAttribute("Request", request),
				new XAttribute("State", server.State)).ToString();
		}

		private void Submit(Connection connection, string[] request)
		{
			Order order = new Order { Client = connection.Client, Id = request[2], Kind = Int32.Parse(request[3]),
				Cluster = request[4], Server = request[5], Copies = Int32.Parse(request[6]), Durable = Boolean.Parse(request[7]),
				InternalImaging = Boolean.Parse(request[8]), Listener = connection };
			if(order.Cluster == "" && order.Server == "")
				throw new Exception("Order " + order.Id + " has no target");
			if(!servers.Exists(s => Serves(s, order)))
				throw new Exception("Order " + order.Id + " has an unknown target");
			if(orders.Exists(o => o.Client == order.Client && o.Id == order.Id && Active(o)))
				throw new Exception("Order " + order.Id + " is already in process");
			orders.RemoveAll(o => o.Client == order.Client && o.Id == order.Id);
			orders.Add(order);
			Status(order);
			Dispatch();
		}

		/// <summary>A pending order is cancelled; one in process is aborted only with abortCurrent.</summary>
		private bool Cancel(Order order, bool abortCurrent)
		{
			if(order.State == "Pending")
				order.State = "Cancelled";
			else if(order.State == "InProcess" && abortCurrent)
				order.State = "Aborted";
			else
				return false;
			Status(order);
			return true;
		}

		/// <summary>Modes: 0 immediately, 1 cancel the pending orders, 2 cancel and abort, 3 finish every order.</summary>
		private void Shutdown(int mode)
		{
			foreach(Order order in orders)
			{
				if(mode == 2 || mode == 1 && order.State == "Pending")
					Cancel(order, true);
			}
			while(mode != 0 && orders.Exists(Active))
				Monitor.Wait(this, stepTime);
		}

		/// <summary>Each order in process makes one copy; then the free servers take the pending orders.</summary>
		private void Step(object state)
		{
			lock(this)
			{
				foreach(Order order in orders.Where(o => o.State == "InProcess"))
				{
					order.CopiesDone++;
					if(order.CopiesDone >= order.Copies)
						order.State = "Completed";
					Status(order);
				}
				Dispatch();
			}
		}

		private void Dispatch()
		{
			foreach(Order order in orders.Where(o => o.State == "Pending"))
			{
				Server free = servers.Find(s => Serves(s, order) && s.State == "Running" &&
					!orders.Exists(o => o.RunningOn == s && o.State == "InProcess"));
				if(free != null)
				{
					order.RunningOn = free;
					order.State = "InProcess";
					Status(order);
				}
			}
		}

		private void Status(Order order)
		{
			string status = new XElement("OrderStatus", new XAttribute("OrderId", order.Id), new XAttribute("State", order.State),
				new XAttribute("Server", order.RunningOn == null ? "" : order.RunningOn.Id), new XAttribute("CopiesDone", order.CopiesDone),
				new XAttribute("Copies", order.Copies), new XAttribute("InternalImaging", order.InternalImaging)).ToString();
			if(order.Listener != null)
				Send(order.Listener, "status", order.Id, status);
			else if(order.Durable)
				order.Kept.Add(status);
		}

		/// <summary>A cluster exists while one of its image or production servers runs.</summary>
		private void SetState(Server server, string state)
		{
			bool existed = ClusterExists(server.Cluster);
			server.State = state;
			if(existed != ClusterExists(server.Cluster))
				Broadcast("cluster", existed ? "deleted" : "created", server.Cluster, server.Type.ToString());
		}

		private bool ClusterExists(string cluster)
		{
			return servers.Exists(s => s.Cluster == cluster && s.Type <= 1 && s.State != "Stopped");
		}

		private static bool Serves(Server server, Order order)
		{
			return server.Type == order.Kind && (order.Server != "" ? server.Id == order.Server : server.Cluster == order.Cluster);
		}

		private static bool Active(Order order)
		{
			return order.State == "Pending" || order.State == "InProcess";
		}

		private Order Find(Connection connection, string orderId)
		{
			Order order = orders.Find(o => o.Client == connection.Client && o.Id == orderId);
			if(order == null)
				throw new Exception("Order " + orderId + " is unknown");
			return order;
		}

		private static string Describe(Server server)
		{
			return new XElement("Server", new XAttribute("Id", server.Id), new XAttribute("Host", server.Host),
				new XAttribute("Type", Types[server.Type]), new XAttribute("Cluster", server.Cluster),
				new XAttribute("State", server.State)).ToString();
		}

		private void Broadcast(params string[] message)
		{
			foreach(Connection connection in connections)
				Send(connection, message);
		}

		private static void Send(Connection connection, params string[] message)
		{
			try
			{
				Write(connection.Writer, message);
			}
			catch(Exception)
			{
				// The connection is gone; its Serve thread lets go of it.
			}
		}
	}
}
