public class PluginManager
{
	private static PluginManager m_instance;

	// True while there is a network; nothing here takes it away.
	public static bool netAvailable = true;

	public InternalSDK internalSDk = new InternalSDK();

	public AnalyticsPlugin analyticsPlugin = new AnalyticsPlugin();

	public static PluginManager Instance
	{
		get
		{
			if (m_instance == null)
			{
				m_instance = new PluginManager();
			}
			return m_instance;
		}
	}
}
