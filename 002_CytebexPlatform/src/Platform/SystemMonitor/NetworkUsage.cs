/*
 * Holds four usage figures, cellular and Wi-Fi over a week and a day; the constructor takes long
 * counts and stores them as read-only doubles.
 */
namespace Cytebex.Platform.SystemMonitor
{
  public class NetworkUsage
  {
    public double CellularUsagePastWeek { get; }
    public double CellularUsagePast24Hours { get; }
    public double WifiUsagePastWeek { get; }
    public double WifiUsagePast24Hours { get; }

    public NetworkUsage(long cellularUsagePastWeek,
      long cellularUsagePast24Hours,
      long wifiUsagePastWeek,
      long wifiUsagePast24Hours)
    {
      this.CellularUsagePastWeek = cellularUsagePastWeek;
      this.CellularUsagePast24Hours = cellularUsagePast24Hours;
      this.WifiUsagePastWeek = wifiUsagePastWeek;
      this.WifiUsagePast24Hours = wifiUsagePast24Hours;
    }
  }
}
