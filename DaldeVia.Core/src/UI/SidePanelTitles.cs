using System.Collections.Generic;

namespace DaldeVia.Core.UI;

/// <summary>
/// The side panel's static presentation metadata (title + nav label), ported
/// from the enum-keyed tables in <c>DashboardActivity.kt</c> (<c>panelTitleFor</c>/<c>navLabelFor</c>).
/// UI-only, so it lives in Core for unit testing without the WinUI views.
/// </summary>
public static class SidePanelTitles
{
    /// <summary>The header title for a panel — <c>panelTitleFor</c> in the Kotlin.</summary>
    public static string TitleOf(SidePanel panel) => panel switch
    {
        SidePanel.Plans => "Choose your plan",
        SidePanel.Account => "Account",
        SidePanel.Billing => "Billing",
        SidePanel.Devices => "Devices",
        SidePanel.Wallet => "Wallet",
        SidePanel.DedicatedIp => "Dedicated",
        SidePanel.Notifications => "Notifications",
        SidePanel.Settings => "Settings",
        SidePanel.ImportConfig => "Import Config",
        SidePanel.Privacy => "Privacy",
        SidePanel.Support => "Support",
        SidePanel.Logs => "Logs",
        _ => panel.ToString(),
    };

    /// <summary>The more-menu label for a panel — <c>navLabelFor</c> in the Kotlin.</summary>
    public static string MenuLabelOf(SidePanel panel) => panel switch
    {
        SidePanel.Plans => "Plans",
        SidePanel.DedicatedIp => "Dedicated",
        SidePanel.ImportConfig => "Import Config",
        _ => TitleOf(panel),
    };

    /// <summary>The more-menu rows, in the enum's declaration order.</summary>
    public static IReadOnlyList<SidePanel> All { get; } = System.Enum.GetValues<SidePanel>();
}
