// Stand-in for the maker's client library: COrderManager submits orders to the eMS and hands each order's
// statuses to its listener.
using System;
using System.Collections.Generic;
using System.Xml;
using Dalrivia.Client.Api.Exception;

namespace Dalrivia.Client.Api
{
	public class COrderManager
	{
		private static COrderManager instance;

		private bool useInternalImaging;
		private readonly Dictionary<string, IOrderStatusListener> listeners = new Dictionary<string, IOrderStatusListener>();

		public static COrderManager GetInstance()
		{
			if(instance == null)
				instance = new COrderManager();
			return instance;
		}

		public void SubmitOrder(COrderDescription desc, string xmlOrder, IOrderStatusListener listener)
		{
			Submit(desc, false, listener);
		}

		public void SubmitDurableOrder(COrderDescription desc, string xmlOrder, IOrderStatusListener listener)
		{
			Submit(desc, true, listener);
		}

		public COrderDescription SubmitOrder(string xmlOrder, IOrderStatusListener listener)
		{
			COrderDescription desc = ReadDescription(xmlOrder);
			Submit(desc, false, listener);
			return desc;
		}

		public COrderDescription SubmitDurableOrder(string xmlOrder, IOrderStatusListener listener)
		{
			COrderDescription desc = ReadDescription(xmlOrder);
			Submit(desc, true, listener);
			return desc;
		}

		/// <summary>A pending order is cancelled; one in process is aborted only with abortCurrent.</summary>
		public bool CancelOrder(COrderDescription desc, bool abortCurrent)
		{
			return Boolean.Parse(CSystemManager.GetInstance().Request("cancel", desc.OrderId, abortCurrent.ToString())[0]);
		}

		public bool CancelPendingOrder(COrderDescription desc)
		{
			return CancelOrder(desc, false);
		}

		public void RecoverOrder(COrderDescription desc, IOrderStatusListener listener)
		{
			Request(desc.OrderId, listener, "recover", desc.OrderId);
		}

		/// <summary>Delivers the statuses that the eMS kept for the durable orders listened to again.</summary>
		public void ReceiveRecoveredStatuses()
		{
			CSystemManager.GetInstance().Request("recovered");
		}

		public void StopListeningForOrder(COrderDescription desc)
		{
			Request(desc.OrderId, null, "stop", desc.OrderId);
		}

		public void UseInternalImaging(bool useInternalImaging)
		{
			this.useInternalImaging = useInternalImaging;
		}

		public int NumOrdersInProcess()
		{
			return Int32.Parse(CSystemManager.GetInstance().Request("count")[0]);
		}

		internal void Deliver(string orderId, string xmlOrderStatus)
		{
			IOrderStatusListener listener;
			lock(listeners)
				listeners.TryGetValue(orderId, out listener);
			if(listener != null)
				listener.OnStatus(xmlOrderStatus);
		}

		private void Submit(COrderDescription desc, bool durable, IOrderStatusListener listener)
		{
			CProductionOrderDescription prod = desc as CProductionOrderDescription;
			Request(desc.OrderId, listener, "submit", desc.OrderId, prod == null ? "0" : "1", desc.TargetCluster,
				desc.TargetServer, prod == null ? "1" : prod.Copies.ToString(), durable.ToString(), useInternalImaging.ToString());
		}

		/// <summary>
		/// Sets the order's listener before the request, since its statuses may come before the reply, and puts the
		/// one before back when the request fails.
		/// </summary>
		private void Request(string orderId, IOrderStatusListener listener, params string[] request)
		{
			IOrderStatusListener before;
			lock(listeners)
			{
				listeners.TryGetValue(orderId, out before);
				listeners[orderId] = listener;
			}
			try
			{
				CSystemManager.GetInstance().Request(request);
			}
			catch(CSystemException)
			{
				lock(listeners)
					listeners[orderId] = before;
				throw;
			}
		}

		private static COrderDescription ReadDescription(string xmlOrder)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xmlOrder);
			COrderDescription desc = new CImageOrderDescription();
			if(doc.DocumentElement.Name == "ProductionOrder")
			{
				CProductionOrderDescription prod = new CProductionOrderDescription();
				prod.Copies = Int32.Parse(Value(doc, "/*/@Copies"));
				prod.TargetLine = Value(doc, "//Target/@Line");
				prod.InputBin = Value(doc, "//InOut/@InputBin");
				prod.Mailslot = Value(doc, "//InOut/@OutputMailslot");
				prod.MediaType = Value(doc, "//Media/@Type");
				prod.MediaSize = Value(doc, "//Media/@Size");
				XmlNode action = doc.SelectSingleNode("//Action/*");
				if(action != null)
					prod.Action = action.Name;
				desc = prod;
			}
			desc.OrderId = Value(doc, "/*/@OrderId");
			desc.ClientId = Value(doc, "/*/@ClientId");
			desc.Originator = Value(doc, "/*/@Originator");
			desc.Priority = Value(doc, "/*/@Priority");
			desc.TargetCluster = Value(doc, "//Target/@Cluster");
			desc.TargetServer = Value(doc, "//Target/@Server");
			return desc;
		}

		private static string Value(XmlDocument doc, string xpath)
		{
			XmlNode node = doc.SelectSingleNode(xpath);
			return node == null ? null : node.Value;
		}
	}
}
