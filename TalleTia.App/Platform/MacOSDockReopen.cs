using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace TalleTia.App.Platform;

/// <summary>
/// macOS: a click on the dock icon while the window is hidden reopens it. No-op elsewhere.
/// </summary>
public static class MacOSDockReopen
{
    public static void Install(Action onReopen)
    {
        if (!OperatingSystem.IsMacOS())
            return;
        if (Application.Current?.TryGetFeature<IActivatableLifetime>() is not { } lifetime)
            return;
        lifetime.Activated += (_, e) =>
        {
            if (e.Kind == ActivationKind.Reopen)
                Dispatcher.UIThread.Post(onReopen);
        };
    }
}
