/*
 * Immutable record of cellular and Wi-Fi data use over the past week and the past 24 hours. The
 * constructor takes long values, and the properties expose them widened to double.
 */
namespace Cytebex.Platform.SystemMonitor
{
	public class NetworkUsage
	{
		public NetworkUsage(long cellularUsagePastWeek, long cellularUsagePast24Hours,
			long wifiUsagePastWeek, long wifiUsagePast24Hours)
		{
			CellularUsagePastWeek = cellularUsagePastWeek;
			CellularUsagePast24Hours = cellularUsagePast24Hours;
			WifiUsagePastWeek = wifiUsagePastWeek;
			WifiUsagePast24Hours = wifiUsagePast24Hours;
		}

		public double CellularUsagePastWeek { get; }
		public double CellularUsagePast24Hours { get; }
		public double WifiUsagePastWeek { get; }
		public double WifiUsagePast24Hours { get; }
	}
}
