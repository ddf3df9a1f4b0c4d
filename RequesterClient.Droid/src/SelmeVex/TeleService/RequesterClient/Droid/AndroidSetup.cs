/*
 * Supplies the Android parts of the Forms app setup: one lazily created instance, platform service
 * registrations in the SimpleIoc container, and the Android logger and asset loader factories.
 * Creating the instance also sets up notification channels, so they exist before any caller of
 * Instance goes on to use the setup.
 */
using System;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.CallHandling;
using SelmeVex.TeleService.RequesterClient.Core.Conference;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.DevicePairing;
using SelmeVex.TeleService.RequesterClient.Core.FileAccess;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Media;
using SelmeVex.TeleService.RequesterClient.Core.Notifications;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.Security;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Droid.Ar;
using SelmeVex.TeleService.RequesterClient.Droid.Info;
using SelmeVex.TeleService.RequesterClient.Droid.Notifications;
using SelmeVex.TeleService.RequesterClient.Droid.Services;
using SelmeVex.TeleService.RequesterClient.Forms;
using Remote.Core.Droid.FileAccess;
using Remote.Core.Droid.Logger;
using Remote.Core.Droid.Security;
using Remote.Core.Droid.Utility;
using Remote.Core.Droid.Info;
using RequesterClient.IceLink;
using RequesterClient.IceLink.Signalling;
using Plugin.Connectivity.Abstractions;
using Plugin.Media.Abstractions;
using MediaManager;
using Plugin.Connectivity;
using Plugin.Media;

namespace SelmeVex.TeleService.RequesterClient.Droid
{
  public class AndroidSetup : FormsAppSetup
  {
    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode builds exactly one instance, even if Instance
    /// is first read from several threads at once.
    /// </summary>
    private static readonly Lazy<AndroidSetup> LazyInstance = new Lazy<AndroidSetup>(() => new AndroidSetup());

    public static AndroidSetup Instance => LazyInstance.Value;

    private AndroidSetup()
    {
      // Runs once, on the first read of Instance, so notification channels are created before the
      // setup object is handed to anything else.
      LocalNotificationHelper.SetupNotificationChannels();
    }

    /// <summary>
    /// Maps each shared interface to its Android implementation. Plugin entries use factory lambdas
    /// that return the plugin's own Current object instead of having the container construct a
    /// type.
    /// </summary>
    protected override void InitializePlatformIoc()
    {
      //Plugins
      SimpleIoc.Default.Register<IConnectivity>(() => CrossConnectivity.Current);
      SimpleIoc.Default.Register<IMedia>(() => CrossMedia.Current);

      //Device Services
      SimpleIoc.Default.Register<ICredentialsManager, CredentialsManager>();
      SimpleIoc.Default.Register<IFileAccess, FileAccess>();
      SimpleIoc.Default.Register<IFilePicker, FilePicker>();

      //Services
      SimpleIoc.Default.Register<IBackgroundCallService, BackgroundCallService>();
      
      //Manager
      SimpleIoc.Default.Register<IAppInfo, AppInfo>();
      SimpleIoc.Default.Register<ILocalNotificationHelper, LocalNotificationHelper>();
      SimpleIoc.Default.Register<IPushRegistration, PushRegistrationDroid>();
      // Registered by its concrete type only, so consumers resolve IceLinkConnectionController
      // directly rather than through an interface.
      SimpleIoc.Default.Register<IceLinkConnectionController>();
      SimpleIoc.Default.Register<IConferenceSignalling, IceLinkConferenceSignalling>();
      SimpleIoc.Default.Register<IConference, IceLinkConference>();
      SimpleIoc.Default.Register<ITcpSetup, TcpSetup>();
      SimpleIoc.Default.Register<INativeCallManagerExtension, DefaultNativeCallManagerExtension>();
      SimpleIoc.Default.Register<IPairedDeviceCallManager, HostDeviceCallManager>();
      SimpleIoc.Default.Register<IAppVersionController, AppVersionController>();
      SimpleIoc.Default.Register<IArUtils, ArUtils>();
      SimpleIoc.Default.Register<IMediaManager>(() => CrossMediaManager.Current);
      SimpleIoc.Default.Register<IDeviceManager, DroidDeviceManager>();
    }

    /// <summary>
    /// Each call returns a new AndroidLogger; any reuse depends on how the base class calls this
    /// factory.
    /// </summary>
    protected override ILogger GetLoggerFactory()
    {
      return new AndroidLogger();
    }

    protected override IAssetLoader GetAssetLoaderFactory()
    {
      return new AssetLoader();
    }
  }
}
