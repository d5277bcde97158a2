/*
 * Backs an editor for one AmneziaWG profile that can be edited either as separate fields or as raw
 * .conf text, with the two kept in step when the tab changes. The constructor fills the fields
 * from an existing config or from defaults, and loads the stored raw text. Save and validate both
 * parse the text into the fields first when the text tab is open, then build a config snapshot.
 * Save writes it through the repository, handles renames and raises Saved. Validate writes it to a
 * temp file for the VPN service to check. A VPN state subscription locks editing while this
 * profile is connected or connecting, and Dispose must be called to detach it and the language
 * handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleTia.App.Services;
using TalleTia.Core.Enums;
using TalleTia.Core.Interfaces;
using TalleTia.Core.Models;
using TalleTia.Infrastructure.Common;
using TalleTia.Infrastructure.Repositories;
using Microsoft.Extensions.Logging;

namespace TalleTia.App.ViewModels.Configs;

public sealed partial class AmneziaWgConfigEditorViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Loads the raw text and performs save and delete; its static Serialize and Parse convert
    /// between AmneziaWgConfig and .conf text.
    /// </summary>
    private readonly IAmneziaWgConfigRepository _configRepository;
    private readonly IAmneziaWgService _vpnService;
    private readonly ILogger<AmneziaWgConfigEditorViewModel> _logger;
    /// <summary>
    /// Names already taken by profiles. A new profile's name is made unique against them, and save
    /// checks for duplicates against them.
    /// </summary>
    private readonly IReadOnlyCollection<string> _existingNames;
    /// <summary>
    /// Name the profile had when the editor opened, and empty for a new profile. Save compares
    /// against it to detect a rename, and the connection lock compares the active connection's name
    /// with it.
    /// </summary>
    private readonly string _originalName;
    /// <summary>
    /// Subscription to the VPN state stream, released in Dispose.
    /// </summary>
    private readonly IDisposable _stateSubscription;

    public bool IsNew { get; }
    public string Title { get; }

    /// <summary>
    /// These initial values seed a new profile. Field initializers run before the constructor, so
    /// they are what the first generated RawConf contains.
    /// </summary>
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _privateKey = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _dns = "";
    [ObservableProperty] private int _mtu = 1280;
    [ObservableProperty] private string _boundInterface = "";
    [ObservableProperty] private string _peerPublicKey = "";
    [ObservableProperty] private string _presharedKey = "";
    [ObservableProperty] private string _endpoint = "";
    [ObservableProperty] private string _allowedIps = "0.0.0.0/0, ::/0";
    [ObservableProperty] private int _persistentKeepalive;
    [ObservableProperty] private int _jc = 4;
    [ObservableProperty] private int _jmin = 8;
    [ObservableProperty] private int _jmax = 28;
    [ObservableProperty] private int _s1;
    [ObservableProperty] private int _s2;
    [ObservableProperty] private int _h1 = 1;
    [ObservableProperty] private int _h2 = 2;
    [ObservableProperty] private int _h3 = 3;
    [ObservableProperty] private int _h4 = 4;

    /// <summary>
    /// Raw .conf text shown on the text tab. It is rebuilt from the fields or parsed into them on
    /// each tab switch.
    /// </summary>
    [ObservableProperty] private string _rawConf = "";
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _hasError;

    /// <summary>
    /// Set during save and validate; the attributes re-query CanSave, so both commands are disabled
    /// while an operation runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(ValidateCommand))]
    private bool _isBusy;

    /// <summary>
    /// Changing it updates IsEditable and the CanExecute of both commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditable))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(ValidateCommand))]
    private bool _isLockedByActiveConnection;

    private const int VisualTabIndex = 0;
    private const int TextTabIndex = 1;

    public event EventHandler<AmneziaWgConfig>? Saved;
    public event EventHandler? Cancelled;

    public AmneziaWgConfigEditorViewModel(
        IAmneziaWgConfigRepository configRepository,
        IAmneziaWgService vpnService,
        ILogger<AmneziaWgConfigEditorViewModel> logger,
        AmneziaWgConfig? existing,
        IReadOnlyCollection<string> existingNames)
    {
        _configRepository = configRepository;
        _vpnService = vpnService;
        _logger = logger;
        _existingNames = existingNames;

        // For a new profile the name is made unique, and the raw text is generated from the
        // default fields.
        if (existing is null)
        {
            IsNew = true;
            _originalName = "";
            Title = Loc.Get("amneziawg_editor_title_new");
            Name = GenerateUniqueName("amnezia-profile", existingNames);
            RawConf = AmneziaWgConfigRepository.Serialize(BuildConfigSnapshot());
        }
        else
        {
            IsNew = false;
            _originalName = existing.Name;
            Title = Loc.Get("amneziawg_editor_title_edit");
            Name = existing.Name;
            PrivateKey = existing.PrivateKey;
            Address = existing.Address;
            Dns = existing.Dns;
            Mtu = existing.Mtu;
            BoundInterface = existing.BoundInterface;
            PeerPublicKey = existing.PeerPublicKey;
            // A missing preshared key is held as an empty string for the text box.
            // BuildConfigSnapshot turns a blank value back into null.
            PresharedKey = existing.PresharedKey ?? "";
            Endpoint = existing.Endpoint;
            AllowedIps = existing.AllowedIps;
            PersistentKeepalive = existing.PersistentKeepalive;
            Jc = existing.Jc;
            Jmin = existing.Jmin;
            Jmax = existing.Jmax;
            S1 = existing.S1;
            S2 = existing.S2;
            H1 = existing.H1;
            H2 = existing.H2;
            H3 = existing.H3;
            H4 = existing.H4;

            try
            {
                // The stored file text is preferred over re-serializing, so the text tab shows the
                // file as saved. The call is waited on synchronously because a constructor cannot
                // await.
                var raw = _configRepository.LoadRawAsync(existing.Name).GetAwaiter().GetResult();
                RawConf = !string.IsNullOrWhiteSpace(raw)
                    ? raw
                    : AmneziaWgConfigRepository.Serialize(BuildConfigSnapshot());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось прочитать raw .conf для {Name}", existing.Name);
                RawConf = AmneziaWgConfigRepository.Serialize(BuildConfigSnapshot());
            }
        }

        // Title and Header are computed once, in the language current at construction;
        // OnLanguageChanged does not refresh them.
        Header = Title;

        Loc.LanguageChanged += OnLanguageChanged;

        // The lock is computed now and again for each emitted state. Posting to the UI thread
        // keeps the property and command updates there, whichever thread the stream emits on.
        UpdateActiveConnectionLock(_vpnService.CurrentState);
        _stateSubscription = _vpnService.StateStream.Subscribe(state =>
        {
            Dispatcher.UIThread.Post(() => UpdateActiveConnectionLock(state));
        });
    }

    /// <summary>
    /// Raises a change for every label so bindings re-read Loc.Get in the new language; the Jc to
    /// H4 labels return fixed text either way.
    /// </summary>
    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(NameLabel));
        OnPropertyChanged(nameof(PrivateKeyLabel));
        OnPropertyChanged(nameof(AddressLabel));
        OnPropertyChanged(nameof(DnsLabel));
        OnPropertyChanged(nameof(MtuLabel));
        OnPropertyChanged(nameof(BoundInterfaceLabel));
        OnPropertyChanged(nameof(BoundInterfaceHintLabel));
        OnPropertyChanged(nameof(PeerPublicKeyLabel));
        OnPropertyChanged(nameof(PresharedKeyLabel));
        OnPropertyChanged(nameof(EndpointLabel));
        OnPropertyChanged(nameof(AllowedIpsLabel));
        OnPropertyChanged(nameof(PersistentKeepaliveLabel));
        OnPropertyChanged(nameof(SaveLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(ValidateLabel));
        OnPropertyChanged(nameof(VisualTabLabel));
        OnPropertyChanged(nameof(TextTabLabel));
        OnPropertyChanged(nameof(ObfuscationSectionLabel));
        OnPropertyChanged(nameof(InterfaceSectionLabel));
        OnPropertyChanged(nameof(PeerSectionLabel));
        OnPropertyChanged(nameof(JcLabel));
        OnPropertyChanged(nameof(JminLabel));
        OnPropertyChanged(nameof(JmaxLabel));
        OnPropertyChanged(nameof(S1Label));
        OnPropertyChanged(nameof(S2Label));
        OnPropertyChanged(nameof(H1Label));
        OnPropertyChanged(nameof(H2Label));
        OnPropertyChanged(nameof(H3Label));
        OnPropertyChanged(nameof(H4Label));
    }

    public string NameLabel => Loc.Get("amneziawg_name");
    public string PrivateKeyLabel => Loc.Get("amneziawg_private_key");
    public string AddressLabel => Loc.Get("amneziawg_address");
    public string DnsLabel => Loc.Get("amneziawg_dns");
    public string MtuLabel => Loc.Get("amneziawg_mtu");
    public string BoundInterfaceLabel => Loc.Get("amneziawg_bound_interface");
    public string BoundInterfaceHintLabel => Loc.Get("amneziawg_bound_interface_hint");
    public string PeerPublicKeyLabel => Loc.Get("amneziawg_peer_public_key");
    public string PresharedKeyLabel => Loc.Get("amneziawg_preshared_key");
    public string EndpointLabel => Loc.Get("amneziawg_endpoint");
    public string AllowedIpsLabel => Loc.Get("amneziawg_allowed_ips");
    public string PersistentKeepaliveLabel => Loc.Get("amneziawg_keepalive");
    public string SaveLabel => Loc.Get("editor_save");
    public string CancelLabel => Loc.Get("editor_cancel");
    public string ValidateLabel => Loc.Get("editor_validate");
    public string VisualTabLabel => Loc.Get("editor_tab_visual");
    public string TextTabLabel => Loc.Get("editor_tab_text");
    public string ObfuscationSectionLabel => Loc.Get("amneziawg_section_obfuscation");
    public string InterfaceSectionLabel => Loc.Get("amneziawg_section_interface");
    public string PeerSectionLabel => Loc.Get("amneziawg_section_peer");
    public string JcLabel => "Jc";
    public string JminLabel => "Jmin";
    public string JmaxLabel => "Jmax";
    public string S1Label => "S1";
    public string S2Label => "S2";
    public string H1Label => "H1";
    public string H2Label => "H2";
    public string H3Label => "H3";
    public string H4Label => "H4";

    public bool IsEditable => !IsLockedByActiveConnection;

    /// <summary>
    /// Locks only for Connected or Connecting, and only when the active connection's name equals
    /// the name the profile had on opening. Both checks read the service's current state.
    /// </summary>
    private void UpdateActiveConnectionLock(VpnState state)
    {
        IsLockedByActiveConnection =
            _vpnService.CurrentState.Status is VpnStatus.Connected or VpnStatus.Connecting &&
            GetActiveConfigName() == _originalName;
    }

    private string GetActiveConfigName()
    {
        return _vpnService.CurrentState.ActiveConfigName;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Busy is set before the checks so the commands stay disabled; the finally clears it on
        // every path, including the early returns.
        try
        {
            IsBusy = true;
            HasError = false;

            if (string.IsNullOrWhiteSpace(Name))
            {
                StatusMessage = Loc.Get("amneziawg_error_name_empty");
                HasError = true;
                return;
            }

            // With the text tab open, its text is parsed into the fields first, so text edits are
            // what gets saved. If the text does not parse, the fields keep their earlier values.
            if (SelectedTabIndex == TextTabIndex)
                PopulateFromRaw(RawConf);

            var config = BuildConfigSnapshot();

            // For a new profile the original name is empty and Name is non-blank at this point, so
            // any clash with existing names is rejected. An existing profile saved under its own
            // name skips the check.
            if (!string.Equals(Name, _originalName, StringComparison.Ordinal) && _existingNames.Contains(Name))
            {
                StatusMessage = Loc.Get("amneziawg_error_name_exists");
                HasError = true;
                return;
            }

            // A rename removes the file under the original name after saving under the new one, so
            // a failed save keeps the original. A case-only rename removes it first, since on a
            // case-insensitive disk both names are one file. A profile whose name is unchanged is
            // simply overwritten by SaveAsync.
            var renamed = !IsNew && !string.Equals(Name, _originalName, StringComparison.Ordinal);
            var caseOnlyRename = string.Equals(Name, _originalName, StringComparison.OrdinalIgnoreCase);
            // Example: renaming "Home" to "home" deletes "Home" first and then saves. Renaming
            // "Home" to "Work" saves "Work" and only then deletes "Home".
            if (renamed && caseOnlyRename)
                await _configRepository.DeleteAsync(_originalName).ConfigureAwait(true);

            await _configRepository.SaveAsync(config).ConfigureAwait(true);
            if (renamed && !caseOnlyRename)
                await _configRepository.DeleteAsync(_originalName).ConfigureAwait(true);
            // Saved fires only after every repository call has succeeded, and it carries the
            // snapshot that was written.
            Saved?.Invoke(this, config);
        }
        catch (Exception ex)
        {
            // A repository failure leaves the editor open, with the exception message shown.
            _logger.LogError(ex, "Ошибка сохранения конфига AmneziaWG {Name}", Name);
            StatusMessage = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shared by both commands: disabled while busy or while an active connection locks the
    /// profile.
    /// </summary>
    private bool CanSave => !IsBusy && IsEditable;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task ValidateAsync()
    {
        try
        {
            IsBusy = true;
            if (SelectedTabIndex == TextTabIndex)
                PopulateFromRaw(RawConf);

            // Validation checks the text serialized from the fields, not RawConf as typed, so the
            // checked file matches what save would write.
            var config = BuildConfigSnapshot();
            var raw = AmneziaWgConfigRepository.Serialize(config);

            // GetTempFileName creates an empty, uniquely named file, which is then overwritten.
            var tmpPath = Path.GetTempFileName();
            ValidationResult result;
            try
            {
                await File.WriteAllTextAsync(tmpPath, raw);
                result = await _vpnService.ValidateConfigAsync(tmpPath);
            }
            finally
            {
                // The temp file holds the private key, so it goes even when validation throws.
                File.Delete(tmpPath);
            }

            if (result.IsValid)
            {
                StatusMessage = Loc.Get("amneziawg_validate_ok");
                HasError = false;
            }
            else
            {
                // Each validation error goes on its own line of the status message.
                StatusMessage = string.Join("\n", result.Errors);
                HasError = true;
            }
        }
        catch (Exception ex)
        {
            // A failure in writing the file or in the service call is shown as the status message.
            StatusMessage = ex.Message;
            HasError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Copies the editable fields into a new config; a blank or whitespace-only preshared key
    /// becomes null.
    /// </summary>
    private AmneziaWgConfig BuildConfigSnapshot()
    {
        return new AmneziaWgConfig
        {
            Name = Name,
            PrivateKey = PrivateKey,
            Address = Address,
            Dns = Dns,
            Mtu = Mtu,
            BoundInterface = BoundInterface,
            PeerPublicKey = PeerPublicKey,
            PresharedKey = string.IsNullOrWhiteSpace(PresharedKey) ? null : PresharedKey,
            Endpoint = Endpoint,
            AllowedIps = AllowedIps,
            PersistentKeepalive = PersistentKeepalive,
            Jc = Jc,
            Jmin = Jmin,
            Jmax = Jmax,
            S1 = S1,
            S2 = S2,
            H1 = H1,
            H2 = H2,
            H3 = H3,
            H4 = H4
        };
    }

    /// <summary>
    /// Parses with the current Name as the profile name, so Name is never taken from the text. A
    /// null result leaves every field unchanged; otherwise every field except Name is overwritten.
    /// </summary>
    private void PopulateFromRaw(string raw)
    {
        var parsed = AmneziaWgConfigRepository.Parse(raw, Name);
        if (parsed is null) return;

        PrivateKey = parsed.PrivateKey;
        Address = parsed.Address;
        Dns = parsed.Dns;
        Mtu = parsed.Mtu;
        BoundInterface = parsed.BoundInterface;
        PeerPublicKey = parsed.PeerPublicKey;
        PresharedKey = parsed.PresharedKey ?? "";
        Endpoint = parsed.Endpoint;
        AllowedIps = parsed.AllowedIps;
        PersistentKeepalive = parsed.PersistentKeepalive;
        Jc = parsed.Jc;
        Jmin = parsed.Jmin;
        Jmax = parsed.Jmax;
        S1 = parsed.S1;
        S2 = parsed.S2;
        H1 = parsed.H1;
        H2 = parsed.H2;
        H3 = parsed.H3;
        H4 = parsed.H4;
    }

    /// <summary>
    /// Returns baseName if it is free; otherwise returns the first free name among baseName-2,
    /// baseName-3 and so on. With "p" and "p-2" taken, the result is "p-3".
    /// </summary>
    public static string GenerateUniqueName(string baseName, IReadOnlyCollection<string> existingNames)
    {
        if (!existingNames.Contains(baseName)) return baseName;
        var i = 2;
        while (true)
        {
            var candidate = $"{baseName}-{i}";
            if (!existingNames.Contains(candidate)) return candidate;
            i++;
        }
    }

    /// <summary>
    /// Detaches the language handler and ends the state subscription, so neither keeps updating
    /// this editor after it closes.
    /// </summary>
    public void Dispose()
    {
        Loc.LanguageChanged -= OnLanguageChanged;
        _stateSubscription.Dispose();
    }

    /// <summary>
    /// Moving to the text tab regenerates RawConf from the fields, replacing the text that was
    /// there, including the file text loaded at construction. Moving to the visual tab parses
    /// RawConf into the fields.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        if (value == TextTabIndex)
        {
            RawConf = AmneziaWgConfigRepository.Serialize(BuildConfigSnapshot());
        }
        else if (value == VisualTabIndex)
        {
            PopulateFromRaw(RawConf);
        }
    }
}
