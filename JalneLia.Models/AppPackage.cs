/*
 * AppPackage models one installable product: its identity, install location, installed version and
 * a ProductStates value that drives what the user can do with it. UpdateStatus sets that state by
 * comparing InstalledVersion with the first available DownloadInfo and checking whether the
 * payload already sits on disk or in the cache. Notifying setters raise PropertyChanged through
 * OnPropertyChanged only when the value changes. Release notes and prerequisite lists are read
 * lazily from DbNode for the current DownloadInfo and then kept in fields, so DbNode must be
 * assigned before they are read. Members marked JsonIgnore are left out of Json serialization.
 */
using Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using JalneLia.Models.Annotations;
using JalneLia.Models.Helpers;
using JalneLia.Models.Properties;
using Pri.LongPath;

namespace JalneLia.Models
{
  /// <summary>
  /// The debugger shows the remote version, or an empty string when DownloadInfo is null, followed
  /// by the display name and the installed flag.
  /// </summary>
  [DebuggerDisplay("{DownloadInfo != null ? DownloadInfo.RemoteVersion : string.Empty} : {DisplayName} [Installed:{IsInstalled}]")]
  public class AppPackage : INotifyPropertyChanged
  {

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private ProductStates _state;
    private bool _isActive;
    private bool _isSuperseded;
    private bool _isFiltered;
    private string _errorStateMessage;
    /// <summary>
    /// Because this is nullable, null is a third value distinct from false, and changing null to
    /// false raises PropertyChanged.
    /// </summary>
    private bool? _subscribeToNotifications;
    private DownloadInfo _downloadInfo;
    private List<DownloadInfo> _otherDownloads;
    private string _releaseNotes;
    /// <summary>
    /// This holds only one step of history. After A then B, RevertStatus sets A and stores B here,
    /// so a second revert goes back to B.
    /// </summary>
    private ProductStates _priorState;
    private PreReqList _prerequisitesOptional;
    private PreReqList _prerequisitesRequired;
    public string Icon { get; set; }
    public string DisplayName { get; set; }
    public string Identity { get; set; }
    public string IdentifyingFile { get; set; }
    public string InstallPath { get; set; }
    public string Platform { get; set; }
    public bool IsInstalled { get; set; }
    public Version InstalledVersion { get; set; }

    [JsonIgnore]
    public DownloadInfo BaselineDownloadInfo { get; set; }

    [JsonIgnore]
    public Node DbNode { get; set; }
    
    [JsonIgnore]
    public bool? SubscribeToNotifications
    {
      get { return _subscribeToNotifications; }
      set
      {
        if (value == _subscribeToNotifications) return;
        _subscribeToNotifications = value;
        OnPropertyChanged(nameof(SubscribeToNotifications));
      }
    }

    /// <summary>
    /// This is computed from State and raises no notification of its own when State changes.
    /// </summary>
    public bool IsUpdatePending
    {
      get
      {
        return (State == ProductStates.Installing
          || State == ProductStates.UpdateAvailable
          || State == ProductStates.WaitingForInstall
          || State == ProductStates.Downloading
          || State == ProductStates.ReadyForInstall);
      }
    }

    public ProductStates State
    {
      get { return _state; }
      // The private setter means state changes only through UpdateStatus or RevertStatus. The
      // equality guard also keeps _priorState intact when the same state is set twice.
      private set
      {
        if (value == _state) return;        
        _priorState = _state;
        _state = value;
        OnPropertyChanged(nameof(State));
      }
    }

    public string ReleaseNotes
    {
      get
      {
        if (_releaseNotes == null)
        {
		  // The note is read for the current DownloadInfo, falling back to the full-build text. It
		  // is cached after the first read, so a later DownloadInfo change does not refresh it.
		  _releaseNotes = DbNode.GetProperty("RemoteReleaseNotes", DownloadInfo, Resources.FullBuildReleaseNotes);
          _releaseNotes = _releaseNotes.Replace("{FULL_RELEASE_NOTES}", Resources.FullBuildReleaseNotes);
          _releaseNotes = _releaseNotes.Replace("{PARTIAL_RELEASE_NOTES}", Resources.PartialBuildReleaseNotes);
          // This replaces the literal two backslashes followed by n with a real line break.
          _releaseNotes = _releaseNotes.Replace("\\\\n", Environment.NewLine);
        }
        return _releaseNotes;
      }
    }

    public bool HasUninstallCommand
    {
      // All three conditions must hold: DownloadInfo exists, it has a non-empty local uninstall
      // command, and the package is installed.
      get { return (DownloadInfo != null && DownloadInfo.LocalUninstallCommand.IsNotNullOrEmpty() && IsInstalled); }
    }
    public string ErrorStateMessage
    {
      get { return _errorStateMessage; }
      set
      {
        if (value == _errorStateMessage) return;
        _errorStateMessage = value;
        OnPropertyChanged(nameof(ErrorStateMessage));
      }
    }
    public bool IsActive
    {
      get { return _isActive; }
      set
      {
        if (value == _isActive) return;
        _isActive = value;
        OnPropertyChanged(nameof(IsActive));
      }
    }

    [JsonIgnore]
    public bool IsSuperseded {
      get {
        return _isSuperseded;
      }
      set {
        if (value == _isSuperseded)
          return;

        _isSuperseded = value;
        OnPropertyChanged(nameof( IsSuperseded ));
      }
    }


    [JsonIgnore]
    public bool IsFiltered
    {
      get
      {
        return _isFiltered;
      }
      set
      {
        if (value == _isFiltered)
          return;

        _isFiltered = value;
        OnPropertyChanged(nameof(IsFiltered));
      }
    }
    
    [JsonIgnore]
    public List<DownloadInfo> OtherDownloads
    {
      get { return _otherDownloads; }
      set
      {
        // List equality is by reference, so assigning a new list with the same items still raises
        // PropertyChanged.
        if (Equals(value, _otherDownloads)) return;
        _otherDownloads = value;
        OnPropertyChanged(nameof(OtherDownloads));
      }
    }

    [JsonIgnore]
    public DownloadInfo DownloadInfo
    {
      get { return _downloadInfo; }
      set
      {
        if (Equals(value, _downloadInfo)) return;
        _downloadInfo = value;
        OnPropertyChanged(nameof(DownloadInfo));        
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string i_PropertyName = null)
    {
      // The handler is copied to a local first so that an unsubscribe between the null check and
      // the call cannot leave a null delegate.
      var handler = PropertyChanged;
      if (handler != null)
        handler(this, new PropertyChangedEventArgs(i_PropertyName));
    }

    public void RevertStatus()
    {
      State = _priorState;
    }

    public void UpdateStatus(ProductStates i_DesiredState)
    {
      State = i_DesiredState;
    }

    public void UpdateStatus(string i_UpdateNodeName, List<DownloadInfo> i_AvailableDownloadInfos, bool i_IsOffline = false)
    {
      try
      {
        // The state is reset first, so listeners may see Unknown before the final state. It also
        // stays Unknown if a later step throws.
        State = ProductStates.Unknown;
        // A null or 0.0 version means not installed. If the list is empty, this branch is skipped
        // and the code falls through to the version comparison.
        if (InstalledVersion == null || InstalledVersion == new Version())
        {
          if (i_AvailableDownloadInfos.Any())
          {
            State = ProductStates.InstallAvailable;
            if (DownloadInfo != null)
            {
              try
              {
                // The de-tokenized path is written back onto DownloadInfo, so the change persists
                // beyond this call.
                DownloadInfo.RemoteLocation = DownloadInfo.RemoteLocation.DeTokenize();
                if (DownloadInfo.RemoteLocation.IsFilename())
                {
                  var file = new FileInfo(DownloadInfo.RemoteLocation);
                  // A local file counts as downloaded only on an exact size match with a known
                  // size. A RemoteSize of 0 never yields ReadyForInstall.
                  if (DownloadInfo.RemoteSize != 0 && file.Exists && file.Length == DownloadInfo.RemoteSize)
                  {
                    State = ProductStates.ReadyForInstall;
                  }
                }
                if (DownloadInfo.RemoteLocation.IsUrl())
                {
                  var isInCache = DownloadInfo.ToRemoteFile(i_UpdateNodeName).CheckIsInCache(DownloadInfo);
                  // A cached URL download is treated as ready only when not offline.
                  if (isInCache && !i_IsOffline)
                  {
                    State = ProductStates.ReadyForInstall;
                  }
                }

              }
              catch (Exception ex)
              {
                ex.AppendDownloadInfo(DownloadInfo);
                Logger.Error(ex, "Could not determine if update has been downloaded");
              }
            }
            // Returning here keeps an uninstalled package from reaching the version comparison
            // below.
            return;
          }
        }

        // The first list entry is taken as the latest version. For example, installed 2.1 against
        // a first entry of 2.0 gives UpToDate, while against 2.3 it gives UpdateAvailable.
        if (InstalledVersion >= i_AvailableDownloadInfos?.FirstOrDefault()?.Version)
        {
          State = ProductStates.UpToDate;
        }
        else if (InstalledVersion < i_AvailableDownloadInfos?.FirstOrDefault()?.Version)
        {
          State = ProductStates.UpdateAvailable;
          try
          {
            var latestDownloadInfo = i_AvailableDownloadInfos.FirstOrDefault(i_X => i_X.Version == i_AvailableDownloadInfos?.FirstOrDefault()?.Version);
            if (latestDownloadInfo != null && latestDownloadInfo.RemoteLocation.IsFilename())
            {
              var file = new FileInfo( latestDownloadInfo.RemoteLocation );

              // Unlike the uninstalled case, this branch also rejects a zero-length file.
              if (latestDownloadInfo.RemoteSize != 0 && file.Exists && file.Length != 0 && file.Length == latestDownloadInfo.RemoteSize)
              {
                State = ProductStates.ReadyForInstall;
              }
            }
            if (latestDownloadInfo != null && latestDownloadInfo.RemoteLocation.IsUrl())
            {
              var isInCache = latestDownloadInfo.ToRemoteFile(i_UpdateNodeName).CheckIsInCache(latestDownloadInfo);
              // The offline flag is not consulted in this branch.
              if (isInCache)
              {
                State = ProductStates.ReadyForInstall;
              }
            }
          }
          catch (Exception ex)
          {
            ex.AppendDownloadInfo(DownloadInfo);
            Logger.Error(ex, "Could not determine if update has been downloaded");
          }

        }
      }
      catch (Exception ex)
      {
        // Failures are logged with DownloadInfo attached, and State keeps whatever value was last
        // assigned.
        ex.AppendDownloadInfo(DownloadInfo);
        Logger.Error(ex, "Could not determine if update has been downloaded");
      }
    }

    public bool HasRequiredPrerequisites
    {
      get
      {
        // This needs a non-null DbNode; the lookup is keyed by the current DownloadInfo.
        return (DbNode.HasObjectProperty("PrerequisiteRequired", DownloadInfo));
      }
    }
    public bool HasPrerequisites
    {
      get
      {
        return (DbNode.HasObjectProperty("PrerequisiteRequired", DownloadInfo) || DbNode.HasObjectProperty("PrerequisiteOptional", DownloadInfo));
      }
    }

    private bool _isNotSatisfied;
    public bool IsNotSatisfied
    {
      get
      {
        return _isNotSatisfied;
      }
      set
      {
        if (value == _isNotSatisfied)
          return;

        _isNotSatisfied = value;
        OnPropertyChanged(nameof(IsNotSatisfied));
      }
    }

    public PreReqList PrerequisitesOptional
    {
      get
      {
        if (_prerequisitesOptional == null)
        {
          // If the lookup returns something that is not a PreReqList, such as the ExpandoObject
          // default, the field stays null. The getter then returns null and retries the lookup on
          // the next read.
          var result = DbNode.GetObjectProperty("PrerequisiteOptional", DownloadInfo, new ExpandoObject()) as PreReqList;
          if (result != null)
            _prerequisitesOptional = result;
        }

        return _prerequisitesOptional;
      }
    }

    public PreReqList PrerequisitesRequired
    {
      get
      {
        if (_prerequisitesRequired == null)
        {
		  // This follows the same lazy lookup and retry-on-null rule as PrerequisitesOptional,
		  // under the required key.
		  var result = DbNode.GetObjectProperty("PrerequisiteRequired", DownloadInfo, new ExpandoObject()) as PreReqList;
          if (result != null )
            _prerequisitesRequired = result;
        }

        return _prerequisitesRequired;
      }
    }
  }

}
