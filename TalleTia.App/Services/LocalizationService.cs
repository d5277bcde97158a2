namespace TalleTia.App.Services;

using System;
using System.Globalization;
using System.Resources;
using Microsoft.Extensions.Logging;

/// <summary>
/// Static accessor for <see cref="LocalizationService"/> usable from XAML markup extensions
/// (which can't easily take constructor injection). Wired up via <see cref="Initialize"/>
/// once the service is available.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Stays null until Initialize runs. Until then Get returns the key unchanged.
    /// </summary>
    private static LocalizationService? _service;

    /// <summary>
    /// Sets the service used by <see cref="Get"/> and <see cref="LanguageChanged"/>.
    /// </summary>
    /// <param name="service">The localization service instance.</param>
    public static void Initialize(LocalizationService service)
    {
        _service = service;
    }

    /// <summary>
    /// Looks up a key; returns the key itself when no service is set or the key is missing.
    /// </summary>
    /// <param name="key">Resources key to look up.</param>
    public static string Get(string key)
    {
        // With a service set, a null or empty key gives an empty string. Without one, the key
        // comes back as given.
        return _service?.Get(key) ?? key;
    }

    /// <summary>
    /// Forwards to <see cref="LocalizationService.LanguageChanged"/> when a service is set.
    /// </summary>
    public static event Action? LanguageChanged
    {
        // Handlers attach to the instance set at subscribe time. They do not move to a service
        // passed to a later Initialize call.
        add
        {
            if (_service != null)
            {
                _service.LanguageChanged += value;
            }
        }
        remove
        {
            if (_service != null)
            {
                _service.LanguageChanged -= value;
            }
        }
    }
}

/// <summary>
/// Resource-based localization with runtime culture switching.
/// </summary>
public sealed class LocalizationService
{
    private const string ResourceBaseName = "TalleTia.App.Localization.Strings";

    private readonly ILogger<LocalizationService> _logger;
    private readonly ResourceManager _resourceManager;
    private CultureInfo _currentCulture;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalizationService"/> class.
    /// </summary>
    /// <param name="logger">Logger receiving resource/culture diagnostics.</param>
    public LocalizationService(ILogger<LocalizationService> logger)
    {
        _logger = logger;
        _resourceManager = new ResourceManager(
            ResourceBaseName,
            typeof(LocalizationService).Assembly);
        // Starts from the thread's UI culture, so lookups work before any SetLanguage call.
        _currentCulture = CultureInfo.CurrentUICulture;
    }

    /// <summary>
    /// Gets the culture currently used for resource lookups.
    /// </summary>
    public CultureInfo CurrentCulture => _currentCulture;

    /// <summary>
    /// Raised after <see cref="SetLanguage"/> has applied a new culture.
    /// </summary>
    public event Action? LanguageChanged;

    /// <summary>
    /// Switches the UI culture (<c>ru</c>, <c>en-US</c>). <c>LanguageChanged</c> is raised on the
    /// current thread after the switch — UI subscribers should marshal to the UI dispatcher
    /// themselves and re-bind to pick up the new strings.
    /// </summary>
    /// <param name="cultureName">Two-letter language or full culture tag (<c>ru</c>, <c>en-US</c>).</param>
    public void SetLanguage(string cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
        {
            cultureName = "ru";
        }

        try
        {
            // Throws CultureNotFoundException for unknown names before any field or thread culture
            // changes, so a failed switch leaves no partial state.
            var culture = new CultureInfo(cultureName);
            _currentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            // Also covers threads started later, which would otherwise use the system default UI
            // culture.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch (Exception ex) when (ex is CultureNotFoundException)
        {
            _logger.LogWarning(
                ex,
                "Culture '{Culture}' not found, falling back to invariant",
                cultureName);
            // Only the lookup culture changes here. Thread UI cultures keep their earlier value.
            _currentCulture = CultureInfo.InvariantCulture;
        }

        // Raised on both the success and fallback paths.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Looks up a key in the current culture's resources. Returns the key itself if the key
    /// is missing.
    /// </summary>
    /// <param name="key">Resources key to look up.</param>
    /// <returns>
    /// The localized string for <paramref name="key"/> in the current culture, returned unchanged
    /// when the key is missing, or empty when <paramref name="key"/> is <see langword="null"/> or
    /// empty.
    /// </returns>
    public string Get(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        try
        {
            // GetString walks the culture fallback chain to the neutral resources. It returns null
            // only when the key is absent from all of them.
            return _resourceManager.GetString(key, _currentCulture) ?? key;
        }
        catch (MissingManifestResourceException ex)
        {
            // Returning the key keeps some visible text in the UI when no resources can be found.
            _logger.LogWarning(ex, "Resource manifest missing for key {Key}", key);
            return key;
        }
    }

    /// <summary>
    /// Index accessor so XAML can use <c>{Binding [Key]}</c> directly.
    /// </summary>
    /// <param name="key">Resources key to resolve; returned unchanged when missing.</param>
    public string this[string key] => Get(key);
}
