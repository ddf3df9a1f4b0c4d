// The device stand-in's screen: the top layer (dialog, popup, modal or the activity's Forms page) as numbered text elements, and what a touch on each does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using SplitPage = SelmeVex.TeleService.RequesterClient.Forms.Pages.Common.SplitPage;
using AnnotationView = SelmeVex.TeleService.RequesterClient.Forms.Views.Annotations.AnnotationView;
using InteractionViewModel = SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction.InteractionViewModel;
using ConferenceViewModel = SelmeVex.TeleService.RequesterClient.Core.ViewModel.Conference.ConferenceViewModel;
using SelmeVex.TeleService.RequesterClient.Forms.Interaction;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Device
{
    /// <summary>
    /// One element on the screen: [Number] Kind "Text" #AutomationId, and its touch actions.
    /// </summary>
    internal sealed class Item
    {
        public int Number { get; set; }

        public int Indent { get; set; }

        public string Kind { get; set; }

        public string Text { get; set; }

        public string Note { get; set; }

        public string AutomationId { get; set; }

        public Action OnTap { get; set; }

        public Action OnLongTap { get; set; }

        public Action<string> OnType { get; set; }

        public Action OnDone { get; set; }

        public Action OnScrollTop { get; set; }

        public Action OnPull { get; set; }

        public Action<string> OnDraw { get; set; }

        public bool Tap() => Run(OnTap);

        public bool LongTap() => Run(OnLongTap);

        public bool Done() => Run(OnDone);

        public bool ScrollTop() => Run(OnScrollTop);

        public bool Pull() => Run(OnPull);

        public bool Type(string text) => OnType != null && Run(() => OnType(text));

        public bool Draw(string points) => OnDraw != null && Run(() => OnDraw(points));

        /// <summary>The element shown, for the font command.</summary>
        public Element Element { get; set; }

        /// <summary>
        /// A number of 0 is a line to look at only (a picture), not to touch; it leaves the other elements' numbers as they were.
        /// </summary>
        public override string ToString() =>
            new string(' ', Indent * 2) + (Number > 0 ? $"[{Number}] " : string.Empty) + Kind + (Text != null ? " \"" + Text.Replace("\n", "\\n") + "\"" : string.Empty) +
            (string.IsNullOrEmpty(AutomationId) ? string.Empty : " #" + AutomationId) + (string.IsNullOrEmpty(Note) ? string.Empty : " (" + Note + ")");

        private static bool Run(Action action)
        {
            action?.Invoke();
            return action != null;
        }
    }

    internal sealed class Screen
    {
        private static readonly FieldInfo TappedField = typeof(TapGestureRecognizer).GetField("Tapped", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, IVisualElementRenderer> Renderers =
            new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Layout, global::Android.Views.View> Natives =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Layout, global::Android.Views.View>();
        private static List<Page> shown = new List<Page>();
        private readonly List<string> header = new List<string>();
        private readonly List<Item> items = new List<Item>();
        private SplitPage split;

        public static Screen Capture()
        {
            var screen = new Screen();
            var top = Program.Activities.Top;
            if (top == null || Program.Activities.InBackground)
            {
                screen.header.Add("home screen" + (top != null ? " (app in background)" : string.Empty));
                return screen;
            }

            screen.header.Add("activity: " + top.GetType().Name);
            var mainPage = (top as FormsAppCompatActivity)?.FormsApplication?.MainPage;
            var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
            var modal = mainPage?.Navigation.ModalStack.LastOrDefault();
            foreach (var page in new[] { mainPage, modal, popup }.Where(p => p != null).SelectMany(Pages))
            {
                // What rendering a page does; a page's alerts wait for it.
                page.IsPlatformEnabled = true;
            }

            // What the platform's page renderers do as pages come into view and leave it.
            UpdateShown(mainPage == null ? new List<Page>() : Pages(modal ?? mainPage).ToList());

            var dialog = Dialogs.Current;
            if (dialog != null)
            {
                dialog.Show(screen);
                return screen;
            }

            if (mainPage == null)
            {
                return screen;
            }

            if (popup != null || modal != null)
            {
                screen.header.Add("over: " + string.Join(" > ", Chain(popup != null && modal != null ? modal : mainPage)) + (popup != null && modal != null ? " (modal)" : string.Empty));
            }

            if (popup != null)
            {
                screen.header.Add("popup: " + popup.GetType().Name);
                screen.Add(0, "Outside", null, null, () => popup.SendBackgroundClickAsync());
                screen.AddPage(popup, new List<string>());
            }
            else
            {
                var chain = new List<string>();
                screen.AddPage(modal ?? mainPage, chain);
                screen.header.Add((modal != null ? "modal: " : "page: ") + string.Join(" > ", chain));
            }

            // What the platform does with a shown window: it lays the page out over the whole screen.
            var bounds = new Rectangle(Point.Zero, Xamarin.Forms.Device.Info.ScaledScreenSize);
            foreach (var page in new[] { mainPage, modal, popup }.Where(p => p != null && p.Bounds != bounds))
            {
                page.Layout(bounds);
            }

            return screen;
        }

        /// <summary>
        /// The hardware back key: a dialog is cancelled, a popup asked and closed, a modal page asked and popped;
        /// otherwise the activity's OnBackPressed (the Forms page first, then finish).
        /// </summary>
        public static void Back()
        {
            var top = Program.Activities.Top;
            if (top == null || Program.Activities.InBackground)
            {
                return;
            }

            if (Dialogs.Current != null)
            {
                Dialogs.Current.Cancel();
                return;
            }

            var mainPage = (top as FormsAppCompatActivity)?.FormsApplication?.MainPage;
            var popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
            if (popup != null)
            {
                if (!popup.SendBackButtonPressed())
                {
                    PopupNavigation.Instance.RemovePageAsync(popup);
                }

                return;
            }

            var modal = mainPage?.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                {
                    mainPage.Navigation.PopModalAsync();
                }

                return;
            }

            top.OnBackPressed();
        }

        public Item Find(string target)
        {
            if (target.StartsWith("#"))
            {
                return items.FirstOrDefault(i => i.AutomationId == target.Substring(1));
            }

            return int.TryParse(target, out var number) ? items.FirstOrDefault(i => i.Number == number) : null;
        }

        public override string ToString()
        {
            var text = new StringBuilder("== screen ==\n");
            header.ForEach(h => text.Append(h).Append('\n'));
            items.ForEach(i => text.Append(i).Append('\n'));
            return text.Append("== end ==").ToString();
        }

        public void AddTitle(string line) => header.Add(line);

        public Item Add(int indent, string kind, string text, Element element, Action tap = null)
        {
            var item = new Item
            {
                Number = items.Count(i => i.Number > 0) + 1,
                Indent = indent,
                Kind = kind,
                Text = text,
                AutomationId = element?.AutomationId,
                OnTap = tap,
                Element = element
            };
            if (element is VisualElement visual && !visual.IsEnabled)
            {
                item.Note = "disabled";
                item.OnTap = item.OnTap == null ? null : () => { };
            }

            items.Add(item);
            return item;
        }

        /// <summary>
        /// Pages no longer shown get Disappearing (innermost first), newly shown ones Appearing.
        /// </summary>
        private static void UpdateShown(List<Page> pages)
        {
            var gone = shown.Where(p => !pages.Contains(p)).Reverse().ToList();
            var come = pages.Where(p => !shown.Contains(p)).ToList();
            shown = pages;
            gone.ForEach(p => p.SendDisappearing());
            come.ForEach(p => p.SendAppearing());
        }

        private static List<string> Chain(Page page) =>
            Pages(page).Select(p => p.GetType().Name + (string.IsNullOrEmpty(p.Title) ? string.Empty : " \"" + p.Title + "\"")).ToList();

        /// <summary>
        /// The page and the pages it shows: a navigation page's current page, a tabbed page's current tab, a flyout's shown part.
        /// </summary>
        private static IEnumerable<Page> Pages(Page page)
        {
            for (var p = page; p != null; p = p is NavigationPage n ? n.CurrentPage : p is MultiPage<Page> m ? m.CurrentPage : p is FlyoutPage f ? (f.IsPresented ? f.Flyout : f.Detail) : null)
            {
                yield return p;
            }
        }

        private void AddPage(Page page, List<string> chain)
        {
            chain.Add(page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? string.Empty : " \"" + page.Title + "\"") + (page.IsBusy ? " (busy)" : string.Empty));
            if (page is MultiPage<Page> tabs)
            {
                // A tab bar is rendered as it comes into view.
                RendererOf(tabs);
                foreach (var child in tabs.Children)
                {
                    var tab = child;
                    Add(0, "Tab", child.Title, child, () => SelectTab(tabs, tab)).Note = child == tabs.CurrentPage ? "selected" : null;
                }
            }

            foreach (var toolbarItem in page.ToolbarItems)
            {
                var menuItem = toolbarItem;
                Add(0, "Toolbar", toolbarItem.Text, toolbarItem, () => ((IMenuItemController)menuItem).Activate()).Note = toolbarItem.IsEnabled ? null : "disabled";
            }

            switch (page)
            {
                case NavigationPage navigation:
                    if (navigation.CurrentPage != null)
                    {
                        AddPage(navigation.CurrentPage, chain);
                    }

                    break;
                case MultiPage<Page> multi:
                    if (multi.CurrentPage != null)
                    {
                        AddPage(multi.CurrentPage, chain);
                    }

                    break;
                case FlyoutPage flyout:
                    Add(0, "Menu", flyout.IsPresented ? "close" : "open", null, () => flyout.IsPresented = !flyout.IsPresented);
                    AddPage(flyout.IsPresented ? flyout.Flyout : flyout.Detail, chain);
                    break;
                default:
                    // The tablet's split page shows its master and detail panes side by side; Walk marks where each starts.
                    split = page as SplitPage ?? split;
                    foreach (var child in page.LogicalChildren.ToList())
                    {
                        Walk(child, 0, null);
                    }

                    break;
            }
        }

        /// <summary>
        /// A tap on a tab: another tab becomes current; the current one is reselected (what the app's tab renderer reports).
        /// </summary>
        private static void SelectTab(MultiPage<Page> tabs, Page tab)
        {
            if (tabs.CurrentPage != tab)
            {
                tabs.CurrentPage = tab;
                return;
            }

            // The app's own tabbed page has a reselect hook that its Android renderer calls; no Forms API names it.
            tabs.GetType().GetMethod("OnCurrentPageReselected", Type.EmptyTypes)?.Invoke(tabs, null);
        }

        /// <summary>
        /// Lists the visible elements under <paramref name="element"/>; inside a list item or a tappable container
        /// (<paramref name="folded"/> not null) plain labels become part of the container's text.
        /// </summary>
        private void Walk(Element element, int indent, List<string> folded)
        {
            if (element is VisualElement visual)
            {
                if (!visual.IsVisible)
                {
                    return;
                }

                visual.IsPlatformEnabled = true;
            }

            if (split != null && (element == split.Master || element == split.Detail))
            {
                Add(indent, "Pane", element == split.Master ? "master" : "detail " + element.GetType().Name, element);
            }

            var taps = element is View view ? view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() : new List<TapGestureRecognizer>();
            switch (element)
            {
                case Label label:
                    AddLabel(label, taps, indent, folded);
                    return;
                case Entry entry:
                    AddText(indent, "Entry", entry, Entry.TextProperty, entry.Placeholder, entry.IsPassword, () => entry.SendCompleted());
                    return;
                case Editor editor:
                    AddText(indent, "Editor", editor, Editor.TextProperty, editor.Placeholder, false, () => editor.SendCompleted());
                    return;
                case SearchBar search:
                    AddText(indent, "Search", search, SearchBar.TextProperty, search.Placeholder, false, () => ((ISearchBarController)search).OnSearchButtonPressed());
                    return;
                case Button button:
                    Add(indent, "Button", button.Text, button, () => Click(button));
                    return;
                case ImageButton imageButton:
                    Add(indent, "ImageButton", SourceName(imageButton.Source), imageButton, () => Click(imageButton));
                    return;
                case Switch toggle:
                    Add(indent, "Switch", toggle.IsToggled ? "on" : "off", toggle, () => toggle.IsToggled = !toggle.IsToggled);
                    return;
                case CheckBox check:
                    Add(indent, "CheckBox", check.IsChecked ? "checked" : "unchecked", check, () => check.IsChecked = !check.IsChecked);
                    return;
                case Picker picker:
                    Add(indent, "Picker", picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : picker.Title, picker,
                        () => Dialogs.Choose(picker.Title, picker.Items.ToList(), index => picker.SelectedIndex = index));
                    return;
                case Slider slider:
                    Add(indent, "Slider", slider.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), slider).OnType =
                        text => slider.Value = double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        Add(indent, "Busy", null, indicator);
                    }

                    return;
                case ListView list:
                    AddList(list, indent);
                    return;
                case ZXing.Net.Mobile.Forms.ZXingBarcodeImageView barcode:
                    // What a scanner reads off the code.
                    Add(indent, "QR", barcode.BarcodeValue, barcode);
                    return;
                case Image image when taps.Count > 0:
                    Add(indent, "Image", SourceName(image.Source), image, () => Fire(taps, image));
                    return;
                case Image image when image.Source != null && (folded == null || !string.IsNullOrEmpty(image.AutomationId)):
                    // A picture (a tick, a cross, a status dot, a logo), as labels are: inside a list item or tappable
                    // container only with an AutomationId. Seen, not touched.
                    Add(indent, "Image", SourceName(image.Source), image).Number = 0;
                    return;
                case WebView web:
                    // The page's text as the web view shows it (markup left out): read, not touched.
                    Add(indent, "WebView", WebText(web.Source), web).Number = 0;
                    return;
                case AnnotationView canvas:
                    // The lines and pointers its canvases show (its view model's paths, pointers and AR anchors); draw N sends a
                    // finger's touches to it.
                    var annotations = canvas.BindingContext as InteractionViewModel;
                    var pointers = (annotations?.Pointers.Count() ?? 0) + ((annotations as ConferenceViewModel)?.ArTrackables?.Count ?? 0);
                    Add(indent, "Canvas", $"lines: {annotations?.AnnotationPaths.Count() ?? 0}, pointers: {pointers}", canvas).OnDraw =
                        points => Touch(canvas, points);
                    // Its canvases are shown (and so paint) as before.
                    Children(canvas, indent + 1, null);
                    return;
            }

            var native = EffectsView(element);
            if (native != null && (native.Clickable || native.LongClickable))
            {
                var inner = new List<string>();
                var item = Add(indent, "Tap", null, element, native.Clickable ? () => native.PerformClick() : null);
                item.OnLongTap = native.LongClickable ? () => native.PerformLongClick() : null;
                Children(element, indent + 1, inner);
                item.Text = inner.Count > 0 ? string.Join(" | ", inner) : null;
                return;
            }

            if (taps.Count > 0)
            {
                var inner = new List<string>();
                var item = Add(indent, "Tap", null, element, () => Fire(taps, (View)element));
                Children(element, indent + 1, inner);
                item.Text = inner.Count > 0 ? string.Join(" | ", inner) : null;
                return;
            }

            Children(element, indent, folded);
        }

        /// <summary>
        /// A layout with platform effects (a long-press effect, say) gets a native view once, with the effects attached
        /// to it as its renderer would; a tap or long tap is then a click or long click on that view.
        /// </summary>
        private static global::Android.Views.View EffectsView(Element element)
        {
            if (!(element is Layout layout) || !layout.Effects.Any())
            {
                return null;
            }

            return Natives.GetValue(layout, key =>
            {
                var view = new global::Android.Widget.FrameLayout(Program.Activities.Top);
                Platform.AttachEffects(key, view, null);
                return view;
            });
        }

        private void Children(Element element, int indent, List<string> folded)
        {
            foreach (var child in element.LogicalChildren.ToList())
            {
                Walk(child, indent, folded);
            }
        }

        private void AddLabel(Label label, List<TapGestureRecognizer> taps, int indent, List<string> folded)
        {
            var text = label.FormattedText?.ToString() ?? label.Text;
            if (taps.Count > 0)
            {
                Add(indent, "Link", text, label, () => Fire(taps, label));
            }
            else if (folded != null && string.IsNullOrEmpty(label.AutomationId))
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    folded.Add(text.Trim());
                }
            }
            else if (!string.IsNullOrWhiteSpace(text) || !string.IsNullOrEmpty(label.AutomationId))
            {
                Add(indent, "Label", text, label);
            }

            foreach (var span in label.FormattedText?.Spans ?? Enumerable.Empty<Span>())
            {
                var spanTaps = span.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (spanTaps.Count > 0)
                {
                    Add(indent + 1, "Link", span.Text, span, () => Fire(spanTaps, label));
                }
            }
        }

        /// <summary>
        /// Entry, editor and search bar: typing focuses the field, replaces its text (as the keyboard does) and leaves it;
        /// done is the keyboard's done/search key.
        /// </summary>
        private void AddText(int indent, string kind, InputView input, BindableProperty textProperty, string placeholder, bool password, Action completed)
        {
            var text = input.Text ?? string.Empty;
            var item = Add(indent, kind, password ? new string('*', text.Length) : text, input);
            item.Note = string.Join(", ", new[] { string.IsNullOrEmpty(placeholder) ? null : "placeholder: " + placeholder, password ? "password" : null, input.IsReadOnly ? "read-only" : null }.Where(n => n != null));
            if (!input.IsEnabled || input.IsReadOnly)
            {
                return;
            }

            item.OnTap = () => input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            item.OnType = value =>
            {
                input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                input.SetValueFromRenderer(textProperty, value);
                input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            };
            item.OnDone = () =>
            {
                completed();
                input.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            };
        }

        /// <summary>
        /// A list's items: each cell made from the ItemTemplate with its item as BindingContext (the list's own
        /// templated items, as the renderer uses them); a tap is the row tap (selection, ItemTapped).
        /// </summary>
        private void AddList(ListView list, int indent)
        {
            var first = items.Count;
            if (list.Header is View header)
            {
                Walk(header, indent, null);
            }

            var templated = list.TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (var g = 0; g < templated.Count; g++)
                {
                    var group = ((ITemplatedItemsList<Cell>)templated).GetGroup(g);
                    if (group.HeaderContent != null)
                    {
                        AddCell(group.HeaderContent, "Group", indent, null);
                    }

                    for (var i = 0; i < group.Count; i++)
                    {
                        var (groupIndex, index, cell) = (g, i, group[i]);
                        AddCell(cell, "Item", indent, () => list.NotifyRowTapped(groupIndex, index, cell));
                    }
                }
            }
            else
            {
                for (var i = 0; i < templated.Count; i++)
                {
                    var (index, cell) = (i, templated[i]);
                    AddCell(cell, "Item", indent, () => list.NotifyRowTapped(index, cell));
                }
            }

            if (list.Footer is View footer)
            {
                Walk(footer, indent, null);
            }

            foreach (var item in items.Skip(first))
            {
                item.OnScrollTop ??= () => ScrollToTop(list);
                if (list.IsPullToRefreshEnabled)
                {
                    // A swipe down on the list: its renderer's refresh layout sends the refresh.
                    item.OnPull ??= ((IListViewController)list).SendRefreshing;
                }
            }
        }

        /// <summary>
        /// A swipe that scrolls the list from its last row up to its first: the list's renderer (the registered one,
        /// made once per list) sees its native list's Scroll events, as on Android.
        /// </summary>
        private static void ScrollToTop(ListView list)
        {
            var renderer = RendererOf(list);
            var native = renderer?.View is global::Android.Views.ViewGroup group ? Enumerable.Range(0, group.ChildCount).Select(group.GetChildAt).OfType<global::Android.Widget.AbsListView>().FirstOrDefault() : null;
            var count = list.TemplatedItems.Count;
            native?.RaiseScroll(Math.Max(count - 1, 1), 1, count);
            native?.RaiseScroll(0, 1, count);
        }

        /// <summary>
        /// The element's registered renderer, made once per element.
        /// </summary>
        private static IVisualElementRenderer RendererOf(VisualElement element)
        {
            if (!Renderers.TryGetValue(element, out var renderer))
            {
                renderer = Platform.CreateRendererWithContext(element, Program.Activities.Top);
                Renderers.Add(element, renderer);
            }

            return renderer;
        }

        private void AddCell(Cell cell, string kind, int indent, Action tap)
        {
            if (cell is ViewCell hidden && hidden.View != null && !hidden.View.IsVisible)
            {
                return;
            }

            var item = Add(indent, kind, null, cell, cell.IsEnabled ? tap : null);
            var inner = new List<string>();
            switch (cell)
            {
                case TextCell textCell:
                    inner.AddRange(new[] { textCell.Text, textCell.Detail }.Where(t => !string.IsNullOrEmpty(t)));
                    break;
                case ViewCell viewCell when viewCell.View != null:
                    Walk(viewCell.View, indent + 1, inner);
                    break;
            }

            item.Text = string.Join(" | ", inner);
            item.AutomationId ??= (cell as ViewCell)?.View?.AutomationId;
            var actions = cell.ContextActions.ToList();
            if (actions.Count > 0)
            {
                // A long press opens the cell's context actions.
                item.Note = "long: " + string.Join(", ", actions.Select(a => a.Text));
                item.OnLongTap = () => Dialogs.Choose(null, actions.Select(a => a.Text).ToList(), index => ((IMenuItemController)actions[index]).Activate());
            }
        }

        /// <summary>
        /// One finger along "x1,y1 x2,y2 ..." (in the view's units): Pressed at the first point, Moved through the
        /// others, Released where it ends (one point is a tap), as the app's Android touch effect reports them to the
        /// element's TouchEffect.
        /// </summary>
        private static void Touch(Element element, string points)
        {
            var effect = element.Effects.OfType<TouchEffect>().FirstOrDefault();
            var path = points.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(','))
                .Select(p => new Point(double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture))).ToList();
            for (var i = 0; effect != null && i <= path.Count && path.Count > 0; i++)
            {
                var type = i == 0 ? TouchActionType.Pressed : i == path.Count ? TouchActionType.Released : TouchActionType.Moved;
                effect.OnTouchAction(element, new TouchActionEventArgs(0, type, path[Math.Min(i, path.Count - 1)], type != TouchActionType.Released, MouseButtonType.Left));
            }
        }

        private static void Click(IButtonController button)
        {
            button.SendPressed();
            button.SendReleased();
            button.SendClicked();
        }

        /// <summary>
        /// A tap on a view with tap gestures: each recognizer's command (the public Forms way) and its Tapped
        /// handlers (Forms raises those only internally, so the event's delegate is read by reflection).
        /// </summary>
        private static void Fire(IEnumerable<TapGestureRecognizer> recognizers, View sender)
        {
            foreach (var recognizer in recognizers.ToList())
            {
                if (recognizer.Command?.CanExecute(recognizer.CommandParameter) == true)
                {
                    recognizer.Command.Execute(recognizer.CommandParameter);
                }

                (TappedField?.GetValue(recognizer) as EventHandler)?.Invoke(sender, new TappedEventArgs(recognizer.CommandParameter));
            }
        }

        private static string WebText(WebViewSource source)
        {
            switch (source)
            {
                case HtmlWebViewSource html:
                    var body = System.Text.RegularExpressions.Regex.Replace(html.Html ?? string.Empty, "<(head|style|script)\\b.*?</\\1>", " ",
                        System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var text = System.Text.RegularExpressions.Regex.Replace(body, "<[^>]*>", " ");
                    return System.Text.RegularExpressions.Regex.Replace(System.Net.WebUtility.HtmlDecode(text), "\\s+", " ").Trim();
                case UrlWebViewSource url:
                    return url.Url;
                default:
                    return null;
            }
        }

        private static string SourceName(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return file.File;
                case UriImageSource uri:
                    return uri.Uri?.ToString();
                case FontImageSource font:
                    return font.Glyph;
                default:
                    return source == null ? null : source.GetType().Name;
            }
        }
    }
}
