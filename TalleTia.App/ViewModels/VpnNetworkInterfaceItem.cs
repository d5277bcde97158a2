namespace TalleTia.App.ViewModels;

/// <summary>Network interface picker: automatic or a specific adapter.</summary>
public sealed record VpnNetworkInterfaceItem(string DisplayName, string BoundValue, bool IsAuto);
