// Stand-in for the products' shared logging setup (namespace LoggingConfigurator). Not that product:
// it configures the real log4net from the application's config file when that has a log4net section.
using System;
using System.Configuration;

namespace LoggingConfigurator
{
	public static class LoggingHelper
	{
		public static void SetDefaultConfig()
		{
			try
			{
				if (ConfigurationManager.GetSection("log4net") != null)
					log4net.Config.XmlConfigurator.Configure();
			}
			catch (Exception)
			{
			}
		}
	}
}
