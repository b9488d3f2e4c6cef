namespace ValheimBikeMod
{
    /// <summary>Tag that BikeConfig hands to each setting, read by the ConfigurationManager plug-in.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Whether the setting needs a restart to apply.</summary>
        public bool? ShowRestart;
        /// <summary>Place of the setting in its section; higher comes first.</summary>
        public int? Order;
    }
}
