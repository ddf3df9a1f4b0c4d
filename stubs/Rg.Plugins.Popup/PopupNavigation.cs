// Stand-in for Rg.Plugins.Popup's PopupNavigation and its INavigation extensions (not served here): the stack of open popups.
// Seam: PopupNavigation.Instance.PopupStack; a device stand-in draws its last page over the current page.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    /// <summary>
    /// Keeps the open popups, the topmost last. A pushed page gets the application as its parent
    /// (for its resources) and is sent Appearing; a removed one is sent Disappearing and loses the
    /// parent. The page beneath gets neither, as it stays on screen. Nothing is animated, so every
    /// task is complete when it is returned (faulted on a wrong call); animate is taken and
    /// ignored. Called on the main thread.
    /// </summary>
    public class PopupNavigation
    {
        private readonly object stackLock = new object();
        private readonly List<PopupPage> popupStack = new List<PopupPage>();

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        /// <summary>
        /// A copy of the open popups, bottom first.
        /// </summary>
        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (stackLock)
                {
                    return popupStack.ToArray();
                }
            }
        }

        /// <summary>
        /// Puts the page on top; a page already open throws InvalidOperationException.
        /// </summary>
        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }

            lock (stackLock)
            {
                if (popupStack.Contains(page))
                {
                    throw new InvalidOperationException("The page has been pushed already. Pop or remove the page before pushing it again.");
                }

                popupStack.Add(page);
            }

            page.Parent = Application.Current;
            page.SendAppearing();
        }

        /// <summary>
        /// Removes the topmost popup; an empty stack throws InvalidOperationException.
        /// </summary>
        public async Task PopAsync(bool animate = true)
        {
            PopupPage page;
            lock (stackLock)
            {
                if (popupStack.Count == 0)
                {
                    throw new InvalidOperationException("No page in PopupStack.");
                }

                page = popupStack[popupStack.Count - 1];
                popupStack.RemoveAt(popupStack.Count - 1);
            }

            Closed(page);
        }

        /// <summary>
        /// Removes every popup, topmost first; an empty stack throws InvalidOperationException.
        /// </summary>
        public async Task PopAllAsync(bool animate = true)
        {
            List<PopupPage> pages;
            lock (stackLock)
            {
                if (popupStack.Count == 0)
                {
                    throw new InvalidOperationException("No page in PopupStack.");
                }

                pages = new List<PopupPage>(popupStack);
                popupStack.Clear();
            }

            pages.Reverse();
            foreach (var page in pages)
            {
                Closed(page);
            }

        }

        /// <summary>
        /// Removes the page wherever it is in the stack; a page that is not open throws
        /// InvalidOperationException.
        /// </summary>
        public async Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }

            lock (stackLock)
            {
                if (!popupStack.Remove(page))
                {
                    throw new InvalidOperationException("The page has not been pushed yet or has been removed already.");
                }
            }

            Closed(page);
        }

        private static void Closed(PopupPage page)
        {
            page.SendDisappearing();
            page.Parent = null;
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    /// <summary>
    /// Popup calls on any page's Navigation; they all go to <see cref="PopupNavigation.Instance"/>.
    /// </summary>
    public static class NavigationExtension
    {
        public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true)
        {
            return PopupNavigation.Instance.PushAsync(page, animate);
        }

        public static Task PopPopupAsync(this INavigation sender, bool animate = true)
        {
            return PopupNavigation.Instance.PopAsync(animate);
        }
    }
}

namespace Rg.Plugins.Popup
{
    /// <summary>
    /// Platform start-up of the popups; here there is no platform part to set up.
    /// </summary>
    public static class Popup
    {
        /// <summary>
        /// Takes the activity and its saved state, as on Android, and does nothing with them.
        /// </summary>
        public static void Init(object activity, object bundle)
        {
        }
    }
}
