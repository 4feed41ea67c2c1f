// Stand-in for the maker's client library: the descriptions of the orders that COrderManager submits.

namespace Dalrivia.Client.Api
{
	public class COrderDescription
	{
		public string OrderId;
		public string ClientId;
		public string Originator;
		public string Priority;
		public string TargetCluster;
		public string TargetServer;

		public override string ToString()
		{
			return GetType().Name + ": OrderId=" + OrderId + ", ClientId=" + ClientId + ", Originator=" + Originator +
				", Priority=" + Priority + ", TargetCluster=" + TargetCluster + ", TargetServer=" + TargetServer;
		}
	}

	public class CImageOrderDescription : COrderDescription
	{
	}

	public class CProductionOrderDescription : COrderDescription
	{
		public int Copies;
		public string TargetLine;
		public string InputBin;
		public string Mailslot;
		public string MediaType;
		public string MediaSize;
		public string Action;

		public override string ToString()
		{
			return base.ToString() + ", Copies=" + Copies + ", TargetLine=" + TargetLine + ", InputBin=" + InputBin +
				", Mailslot=" + Mailslot + ", MediaType=" + MediaType + ", MediaSize=" + MediaSize + ", Action=" + Action;
		}
	}
}
