/*
 * Common base for content pages: it adds a bindable header title, a smart-help flag, an opt-out
 * flag for the system back button and a Navigated event. On iOS versions older than 11, the
 * constructor adds 20 units of top padding. The device and OS checks are resolved from the
 * SimpleIoc container, so both services must be registered before any page is built.
 */
using System;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Core.Service;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.CustomActionSheet;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Common
{
    public partial class BasePage : ContentPage
    {
        /// <summary>
        /// Two-way by default, so a binding on HeaderTitle writes page-side changes back to its
        /// source.
        /// </summary>
        public static readonly BindableProperty HeaderTitleProperty = BindableProperty.Create(nameof(HeaderTitle), typeof(string), typeof(BasePage), string.Empty, BindingMode.TwoWay);
        public string HeaderTitle
        {
            get => (string)GetValue(HeaderTitleProperty);
            set => SetValue(HeaderTitleProperty, value);
        }

        public static readonly BindableProperty ShowSmartHelpProperty = BindableProperty.Create(nameof(ShowSmartHelp), typeof(bool), typeof(PageView), true, BindingMode.TwoWay);
        public bool ShowSmartHelp {
            get => (bool)GetValue(ShowSmartHelpProperty);
            set => SetValue(ShowSmartHelpProperty, value);
        }
        
        public bool ShowSystemBackButton { get; set; } = true;

        /// <summary>
        /// Raised only through InvokeNavigated, with the page as sender and empty arguments.
        /// </summary>
        public event EventHandler Navigated;
        
        public BasePage()
        {
            InitializeComponent();
            
            if (SimpleIoc.Default.GetInstance<IDeviceManager>().IsIOS)
            {
                if (!SimpleIoc.Default.GetInstance<IOSInfo>().IsVersionOrNewer(11, 0))
                {
                    Padding = new Thickness(0, 20, 0, 0);
                }
            }
        }

        public void InvokeNavigated() {
            Navigated?.Invoke(this, EventArgs.Empty);
        }
    }
}
