[assembly: log4net.Config.XmlConfigurator(ConfigFile = "App_Data/config.Release.log4net", Watch = true)]
