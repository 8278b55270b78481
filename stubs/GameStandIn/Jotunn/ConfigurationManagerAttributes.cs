// Stand-in for Jotunn (global ConfigurationManagerAttributes): display and sync hints carried as a config entry's tag.
public sealed class ConfigurationManagerAttributes
{
    /// <summary>The entry is synchronized from the server and only admins may change it.</summary>
    public bool IsAdminOnly { get; set; }

    /// <summary>Position in the settings list; higher comes first.</summary>
    public int? Order;
}
