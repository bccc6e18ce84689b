namespace DaldeVia.Core.UI;

/// <summary>
/// Every slide-over panel the authenticated dashboard can open.
/// </summary>
public enum SidePanel
{
    /// <summary>
    /// Values count up from 0 here; inserting a member renumbers later ones.
    /// </summary>
    Plans,
    Account,
    Billing,
    Devices,
    Wallet,
    DedicatedIp,
    Notifications,
    Settings,
    ImportConfig,
    Privacy,
    Support,
    Logs
}
