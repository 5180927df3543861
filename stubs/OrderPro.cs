// Stand-in for the OrderPro order service (WCF), which can't be reached here.
// It is a billing service, so it answers unpaid: every charge is declined with OrderPro's "try again" text.
namespace api.orderpro.com.services._2011._04.types
{
	public enum OrderRequestStatusEnum
	{
		Success,
		Failure
	}

	public class OrderResponse
	{
		public OrderRequestStatusEnum Status { get; set; }
		public string ErrorMessage { get; set; }
		public string OrderId { get; set; }
	}
}

namespace OMS
{
	using api.orderpro.com.services._2011._04.types;

	public static class WCFExtensions
	{
		public static OrderResponse CreateUpSellOrder(int visitID, string externalOrderID, int salesProcessID, string remoteHost, string pid)
		{
			return new OrderResponse { Status = OrderRequestStatusEnum.Failure, ErrorMessage = "Your card was declined. Please try again." };
		}
	}
}
