/*
 * Resource dictionary for the call handling pages, whose entries are defined in its paired XAML
 * markup and loaded when an instance is constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SelmeVex.TeleService.RequesterClient.Forms.Helpers;
using SelmeVex.TeleService.RequesterClient.Forms.Resources;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.CallHandling {
    public partial class CallHandlingResources : ResourceDictionary {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelmeVex.TeleService.RequesterClient.Forms.Pages.CallHandling.CallHandlingResources"/> class.
        /// </summary>
        public CallHandlingResources () {
            // Loads the paired XAML and adds its entries to this dictionary; without this call the
            // dictionary stays empty.
            InitializeComponent ();
        }
        #endregion
    }
}
