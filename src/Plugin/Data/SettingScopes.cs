namespace Velvinex.Plugin.Data;

/// <summary>
/// Whose value of a setting counts, for the settings window's scope column. The host publishes
/// MaxLength, LockLinks and AllowHooks to the room and everyone follows them; the keys that switch
/// LockLinks and AllowHooks only work for the host; every other setting stays on this machine.
/// </summary>
public static class SettingScopes
{
    private const string Host = "host, for everyone";
    private const string HostOnly = "host only";
    private const string Local = "local";

    /// <param name="key">The setting's key as bound, such as "MaxLength".</param>
    public static string Of(string key)
    {
        switch (key)
        {
            case "MaxLength":
            case "LockLinks":
            case "AllowHooks":
                return Host;
            case "LockLinksKey":
            case "AllowHooksKey":
                return HostOnly;
            default:
                return Local;
        }
    }
}
