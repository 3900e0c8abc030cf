/*
 * Plain data for one monitored service, built in code or from services.json.
 */
namespace Win10UpdateServiceMonitor
{
	internal class ServiceItem
	{
		public string ServiceName { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
	}
}
