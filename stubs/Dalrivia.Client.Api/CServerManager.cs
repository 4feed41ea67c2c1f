// Stand-in for the maker's client library: CServerManager runs requests and services on the eMS's servers
// and hands the server events to the listener.

namespace Dalrivia.Client.Api
{
	public class CServerManager
	{
		private static CServerManager instance;

		private IServerEventListener listener;

		public static CServerManager GetInstance()
		{
			if(instance == null)
				instance = new CServerManager();
			return instance;
		}

		public void ListenForServerEvents(IServerEventListener listener)
		{
			this.listener = listener;
		}

		public void RemoveServerEventListener()
		{
			listener = null;
		}

		public string ExecuteServerRequest(string serverId, string xmlRequest)
		{
			return CSystemManager.GetInstance().Request("execute", serverId, xmlRequest)[0];
		}

		public string StartServiceW(string host, int type)
		{
			return CSystemManager.GetInstance().Request("service", "start", host, type.ToString())[0];
		}

		public string StopService(string host, int type)
		{
			return CSystemManager.GetInstance().Request("service", "stop", host, type.ToString())[0];
		}

		public string RestartService(string host, int type)
		{
			return CSystemManager.GetInstance().Request("service", "restart", host, type.ToString())[0];
		}

		/// <summary>Calls the listener's method that the event names, with the event's values.</summary>
		internal void Deliver(string method, string[] values)
		{
			IServerEventListener target = listener;
			if(target != null)
				typeof(IServerEventListener).GetMethod(method).Invoke(target, values);
		}
	}
}
