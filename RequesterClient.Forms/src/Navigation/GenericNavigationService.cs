/*
 * Routes every navigation call to one of two lazily created navigation services: the tablet
 * service on desktop or tablet, the phone service otherwise. The device idiom is checked again on
 * each call. Neither inner service exists until it is first used. Each is built with the logger
 * held in a static property, which every constructor call overwrites, and with the default
 * messenger.
 */
using System;
using System.Threading.Tasks;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.Common;
using SelmeVex.TeleService.RequesterClient.Core.Logger;
using GalaSoft.MvvmLight.Messaging;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Navigation
{
    public class GenericNavigationService : INavigationServiceAsync
    {
        /// <summary>
        /// Static, so all instances share it; the lazy factories below read it when they first run,
        /// not when this instance is constructed.
        /// </summary>
        private static ILogger LoggerInstance { get; set; }

        private readonly Lazy<INavigationServiceAsync> phoneNavigationService = new Lazy<INavigationServiceAsync>(() =>
        {
            return new NavigationService(LoggerInstance, Messenger.Default);
        });

        private readonly Lazy<INavigationServiceAsync> tabletNavigationService = new Lazy<INavigationServiceAsync>(() =>
        {
            return new TabletNavigationService(LoggerInstance, Messenger.Default);
        });

        private INavigationServiceAsync CurrentNavigationService
        {
            // Evaluated on every access, so each member below forwards to whichever service
            // matches the idiom at that moment.
            get { return Device.Idiom.IsDesktopOrTablet() ? tabletNavigationService.Value : phoneNavigationService.Value; }
        }

        public GenericNavigationService(ILogger logger)
        {
            LoggerInstance = logger;
        }

        public NavigationTarget CurrentPage => CurrentNavigationService.CurrentPage;

        public int NavigationStackCount => CurrentNavigationService.NavigationStackCount;

        /// <summary>
        /// Handlers are attached to and detached from the inner service chosen at the time of each
        /// add or remove.
        /// </summary>
        public event EventHandler<NavigationTarget> CurrentPageChanged
        {
            add
            {
                CurrentNavigationService.CurrentPageChanged += value;
            }
            remove
            {
                CurrentNavigationService.CurrentPageChanged -= value;
            }
        }

        public Task GoBack(object resumeParameter = null)
        {
            return CurrentNavigationService.GoBack(resumeParameter);
        }

        public Task GoBackUntil(NavigationTarget navigationTarget, object resumeParameter = null)
        {
            return CurrentNavigationService.GoBackUntil(navigationTarget, resumeParameter);
        }

        public Task NavigateTo(NavigationTarget navigationTarget, object parameter = null)
        {
            return CurrentNavigationService.NavigateTo(navigationTarget, parameter);
        }

        public Task CallCleanup(bool goBack)
        {
            return CurrentNavigationService.CallCleanup(goBack);
        }
    }
}
