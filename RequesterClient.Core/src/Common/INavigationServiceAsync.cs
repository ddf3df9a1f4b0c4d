using System;

using System.Threading.Tasks;



namespace SelmeVex.TeleService.RequesterClient.Core.Common

{

    /// <summary> Represents a navigation service interface. </summary>

    public interface INavigationServiceAsync

    {

        /// <summary> Gets the count of pages inside the navigaiton stack. </summary>

        int NavigationStackCount { get; }



        /// <summary> Gets the current page. </summary>

        NavigationTarget CurrentPage { get; }



        /// <summary> Gets fired when the current page has changed. </summary>

        event EventHandler<NavigationTarget> CurrentPageChanged;



        /// <summary> Goes back one page. </summary>

        /// <param name="resumeParameter">The param that should be transfered to the new instantiated page.</param>

        Task GoBack(object resumeParameter = null);



        /// <summary> Goes back until the target page appears. </summary>

        /// <param name="navigationTarget">The target page to stop navigate back.</param>

        /// <param name="resumeParameter">The param that should be transfered to the new instantiated page.</param>

        Task GoBackUntil(NavigationTarget navigationTarget, object resumeParameter = null);



        /// <summary> Navigates to the target page (if possible). </summary>

        /// <param name="navigationTarget">The target page to navigate.</param>

        /// <param name="parameter">An optional parameter that should be transfered to the new instantiated page.</param>

        Task NavigateTo(NavigationTarget navigationTarget, object parameter = null);



        /// <summary> Cleans up the navigation after a call. </summary>

        /// <param name="goBack">Indicate if the method should go back when done.</param>

        Task CallCleanup(bool goBack);

    }

}
