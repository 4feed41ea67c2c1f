// Stand-in for the maker's client library: CSystemManager connects to the eMS (or, for SDA, starts the stand-in
// eMS of stubs/Ems inside this process), and carries the requests, replies and events of all the API's managers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dalrivia.Client.Api.Exception;
using Ems;

namespace Dalrivia.Client.Api
{
	public class CSystemManager
	{
		private static bool initialized;
		private static CSystemManager instance;

		private TcpClient connection;
		private BinaryWriter writer;
		private EmsStandIn startedSystem;
		private ISystemListener systemListener;
		private int timeout = 30000;
		private int lastRequest;
		private readonly Dictionary<int, TaskCompletionSource<string[]>> waiting = new Dictionary<int, TaskCompletionSource<string[]>>();

		public static void Initialize()
		{
			initialized = true;
		}

		public static CSystemManager GetInstance()
		{
			if(!initialized)
				throw new CSystemException("CSystemManager is not initialized");
			if(instance == null)
				instance = new CSystemManager();
			return instance;
		}

		public static void RemoveInstance()
		{
			instance = null;
		}

		public static void Terminate()
		{
			initialized = false;
		}

		public bool Connected
		{
			get
			{
				return connection != null;
			}
		}

		public void Connect(string clientId)
		{
			Connect(clientId, "localhost", null);
		}

		public void Connect(string clientId, string host, string port)
		{
			Disconnect();
			port = port ?? "2506";
			TcpClient tcp;
			try
			{
				tcp = new TcpClient(host, Int32.Parse(port));
			}
			catch(System.Exception e)
			{
				throw new CSystemException("Cannot connect to the eMS on " + host + ":" + port + ": " + e.Message, e);
			}
			connection = tcp;
			writer = new BinaryWriter(tcp.GetStream());
			new Thread(() => Receive(tcp)) { IsBackground = true }.Start();
			try
			{
				Request("hello", clientId);
			}
			catch(CSystemException)
			{
				Disconnect();
				throw;
			}
		}

		/// <summary>Starts the stand-in eMS with the servers of system.xml in this process and connects to it.</summary>
		public void Startup(string clientId)
		{
			if(startedSystem == null)
			{
				startedSystem = new EmsStandIn(Path.Combine(AppContext.BaseDirectory, "system.xml"));
				startedSystem.Start(0);
			}
			Connect(clientId, "localhost", startedSystem.Port.ToString());
		}

		public void Disconnect()
		{
			TcpClient tcp = connection;
			connection = null;
			if(tcp != null)
				tcp.Close();
		}

		/// <summary>Stops the system that Startup started, once the orders are dealt with as the mode says.</summary>
		public void Shutdown(int mode)
		{
			if(startedSystem == null)
				throw new CSystemException("No system was started up by this client");
			Request("shutdown", mode.ToString());
			Disconnect();
			startedSystem.Stop();
			startedSystem = null;
		}

		public IList GetClusters(int type)
		{
			return Request("clusters", type.ToString());
		}

		public IList GetClusterServers(string cluster, bool withBridgeServers)
		{
			return Request("servers", cluster, withBridgeServers.ToString());
		}

		public void ListenForSystemStatus(ISystemListener listener)
		{
			systemListener = listener;
		}

		public void RemoveSystemListener()
		{
			systemListener = null;
		}

		public string GetUncSystemFolder()
		{
			return Request("folder")[0];
		}

		public void SetSynchronousTimeout(int milliseconds)
		{
			timeout = milliseconds;
		}

		/// <summary>Sends a request and waits for its reply: the values after "ok", or a CSystemException.</summary>
		internal string[] Request(params string[] request)
		{
			if(connection == null)
				throw new CSystemException("Not connected to the eMS");
			TaskCompletionSource<string[]> reply = new TaskCompletionSource<string[]>();
			int number;
			lock(waiting)
			{
				number = ++lastRequest;
				waiting[number] = reply;
			}
			string[] message = new string[request.Length + 1];
			message[0] = number.ToString();
			request.CopyTo(message, 1);
			try
			{
				EmsStandIn.Write(writer, message);
			}
			catch(System.Exception e)
			{
				throw new CSystemException("Cannot send to the eMS: " + e.Message, e);
			}
			if(!reply.Task.Wait(timeout))
			{
				lock(waiting)
					waiting.Remove(number);
				throw new CSystemException("No reply to " + request[0] + " within " + timeout + " ms");
			}
			string[] values = reply.Task.Result;
			if(values[0] == "error")
				throw new CSystemException(values[1]);
			return values[1..];
		}

		/// <summary>Reads what the eMS sends: replies go to the waiting request, events to their listeners.</summary>
		private void Receive(TcpClient tcp)
		{
			try
			{
				BinaryReader reader = new BinaryReader(tcp.GetStream());
				while(true)
				{
					string[] message = EmsStandIn.Read(reader);
					ISystemListener listener = systemListener;
					TaskCompletionSource<string[]> reply;
					if(message[0] == "reply")
					{
						lock(waiting)
							waiting.Remove(Int32.Parse(message[1]), out reply);
						// A reply that comes after its timeout finds nobody waiting and is dropped.
						if(reply != null)
							reply.SetResult(message[2..]);
					}
					else if(message[0] == "status")
						COrderManager.GetInstance().Deliver(message[1], message[2]);
					else if(message[0] == "server")
						CServerManager.GetInstance().Deliver(message[1], message[2..]);
					else if(listener != null && message[1] == "created")
						listener.OnClusterCreated(message[2], Int32.Parse(message[3]));
					else if(listener != null)
						listener.OnClusterDeleted(message[2], Int32.Parse(message[3]));
				}
			}
			catch(System.Exception e)
			{
				// Disconnect has already let go of the connection that it closes.
				if(connection != tcp)
					return;
				connection = null;
				ISystemListener listener = systemListener;
				if(listener != null)
					listener.OnSystemException(new CSystemException("Lost the connection to the eMS: " + e.Message, e));
			}
		}
	}
}
