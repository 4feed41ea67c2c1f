// Stand-in for the maker's client library: the listeners that the API hands statuses and events to.
using Dalrivia.Client.Api.Exception;

namespace Dalrivia.Client.Api
{
	public interface IOrderStatusListener
	{
		void OnStatus(string xmlOrderStatus);
	}

	/// <summary>Called by name from the events that the eMS sends.</summary>
	public interface IServerEventListener
	{
		void OnServerActive(string serverInfo);
		void OnServerShutdown(string serverId);
		void OnServerAlert(string xmlAlert);
		void OnServerDialogAcknowledged(string serverId, string dialogId);
		void OnServerResume(string serverId);
		void OnServerPause(string serverId);
		void OnServerPausePending(string serverId);
		void OnServerShutdownPending(string serverId);
		void OnServerStartPending(string serverId);
		void OnServerStartupMessage(string serverId, string message);
	}

	public interface ISystemListener
	{
		void OnSystemException(CSystemException e);
		void OnClusterCreated(string cluster, int serverType);
		void OnClusterDeleted(string cluster, int serverType);
	}
}
