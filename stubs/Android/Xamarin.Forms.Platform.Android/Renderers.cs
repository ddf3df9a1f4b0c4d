// Stand-in for Xamarin.Forms.Platform.Android's renderer bases (ViewRenderer, Label/Entry/Editor/ListView/ViewCell renderers, FastRenderers.ButtonRenderer, AppCompat.TabbedPageRenderer), PlatformEffect and ColorExtensions.
// Seam: Platform.CreateRendererWithContext(element, context) makes the registered renderer for an element (ExportRenderer or Registrar) and sets its element; the runner may read the native views.
using System;
using System.ComponentModel;
using System.Reflection;
using Android.Content;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Xamarin.Forms.Internals;
using AColor = Android.Graphics.Color;
using AView = Android.Views.View;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        VisualElement Element { get; }

        AView View { get; }

        void SetElement(VisualElement element);
    }

    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self) =>
            self.IsDefault ? AColor.Black : new AColor((int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255), (int)(self.A * 255));

        public static Color ToColor(this AColor color) => Color.FromRgba(color.R, color.G, color.B, color.A);
    }

    public static class Platform
    {
        /// <summary>
        /// The renderer registered for the element's type (the nearest base type with one), with the element set.
        /// </summary>
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var rendererType = Registrar.Registered.GetHandlerTypeForObject(element);
            // With no registered type, or one that is not a renderer, this returns null. The
            // library falls back to a default renderer instead.
            if (rendererType == null || !typeof(IVisualElementRenderer).IsAssignableFrom(rendererType))
            {
                return null;
            }

            var renderer = (IVisualElementRenderer)(rendererType.GetConstructor(new[] { typeof(Context) }) != null
                ? Activator.CreateInstance(rendererType, context)
                : Activator.CreateInstance(rendererType));
            renderer.SetElement(element);
            return renderer;
        }

        /// <summary>
        /// Attaches the element's platform effects to the renderer's views (through Element.EffectControlProvider).
        /// </summary>
        public static void AttachEffects(Element element, ViewGroup container, AView control)
        {
            element.EffectControlProvider = new EffectControlProvider(element, container, control);
        }

        private class EffectControlProvider : IEffectControlProvider
        {
            // Forms gives no public way to the effect a RoutingEffect stands for, nor to set an effect's Element:
            // both are read/set by reflection.
            private static readonly PropertyInfo RoutingInner = typeof(RoutingEffect).GetProperty("Inner", BindingFlags.Instance | BindingFlags.NonPublic);
            private static readonly PropertyInfo EffectElement = typeof(Effect).GetProperty(nameof(Effect.Element));

            private readonly Element element;
            private readonly ViewGroup container;
            private readonly AView control;

            public EffectControlProvider(Element element, ViewGroup container, AView control)
            {
                this.element = element;
                this.container = container;
                this.control = control;
            }

            public void RegisterEffect(Effect effect)
            {
                if (effect is RoutingEffect routing)
                {
                    effect = RoutingInner?.GetValue(routing) as Effect;
                }

                if (effect is PlatformEffect platformEffect)
                {
                    if (platformEffect.Element == null)
                    {
                        EffectElement.SetValue(platformEffect, element, BindingFlags.NonPublic | BindingFlags.Instance, null, null, null);
                    }

                    platformEffect.SetContainer(container);
                    platformEffect.SetControl(control);
                }
            }
        }
    }

    public abstract class PlatformEffect : PlatformEffect<ViewGroup, AView>
    {
    }

    /// <summary>
    /// A renderer is a view group holding the native view of its element.
    /// </summary>
    public abstract class VisualElementRenderer<TElement> : ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public event EventHandler<ElementChangedEventArgs<TElement>> ElementChanged;

        public TElement Element { get; private set; }

        public ViewGroup ViewGroup => this;

        VisualElement IVisualElementRenderer.Element => Element;

        AView IVisualElementRenderer.View => this;

        public void SetElement(TElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            }

            Element = element;
            if (element != null)
            {
                element.PropertyChanged += OnElementPropertyChanged;
            }

            var args = new ElementChangedEventArgs<TElement>(oldElement, element);
            OnElementChanged(args);
            ElementChanged?.Invoke(this, args);
            if (element != null)
            {
                Platform.AttachEffects(element, this, NativeView);
            }
        }

        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TElement)element);

        internal virtual AView NativeView => this;

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
            {
                Element.PropertyChanged -= OnElementPropertyChanged;
                Element.EffectControlProvider = null;
            }

            base.Dispose(disposing);
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        internal override AView NativeView => (AView)Control ?? this;

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null)
            {
                RemoveView(Control);
            }

            Control = control;
            AddView(control);
        }
    }

    public class FormsEditText : EditText
    {
        public FormsEditText(Context context) : base(context)
        {
        }
    }

    /// <summary>
    /// Shows the label's text in a TextView.
    /// </summary>
    public class LabelRenderer : ViewRenderer<Label, TextView>
    {
        public LabelRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null)
            {
                if (Control == null)
                {
                    SetNativeControl(new TextView(Context));
                }

                Control.SetText(e.NewElement.Text);
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Only Text is mirrored. The library's label renderer also applies text color, font,
            // alignment, line breaking and formatted text.
            if (e.PropertyName == Label.TextProperty.PropertyName)
            {
                Control?.SetText(Element.Text);
            }
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        public EditText EditText => Control;

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            // The edit text starts empty, and nothing is copied either way between it and the
            // entry. The library's renderer syncs Text both ways and applies placeholder, keyboard
            // and colors.
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new FormsEditText(Context));
            }
        }
    }

    public class EditorRenderer : ViewRenderer<Editor, FormsEditText>
    {
        public EditorRenderer(Context context) : base(context)
        {
        }

        public EditText EditText => Control;

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            // As with the entry renderer, the editor's text is neither shown nor read back, unlike
            // the library.
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new FormsEditText(Context));
            }
        }
    }

    public class ListViewRenderer : ViewRenderer<ListView, global::Android.Widget.ListView>
    {
        public ListViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            base.OnElementChanged(e);
            // The list view gets no adapter, so no cells are created. The library fills it from
            // the element's items through cell renderers.
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(new global::Android.Widget.ListView(Context));
            }
        }
    }

    public class CellRenderer : IRegisterable
    {
        /// <summary>
        /// The native view of a list cell.
        /// </summary>
        protected virtual AView GetCellCore(Cell item, AView convertView, ViewGroup parent, Context context) =>
            convertView ?? new FrameLayout(context);
    }

    public class ViewCellRenderer : CellRenderer
    {
    }
}

namespace Xamarin.Forms.Platform.Android.FastRenderers
{
    /// <summary>
    /// The fast renderer is the native button itself.
    /// </summary>
    public class ButtonRenderer : AppCompatButton, IVisualElementRenderer
    {
        public ButtonRenderer(Context context) : base(context)
        {
        }

        public Button Element { get; private set; }

        public AppCompatButton Control => this;

        VisualElement IVisualElementRenderer.Element => Element;

        AView IVisualElementRenderer.View => this;

        public void SetElement(VisualElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
            {
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            }

            Element = (Button)element;
            if (Element != null)
            {
                Element.PropertyChanged += OnElementPropertyChanged;
                // Only the text is mirrored, and a native click is not passed on. The library's
                // renderer calls SendClicked on the Forms button when it is tapped, and applies
                // colors, font and image.
                Text = Element.Text;
            }

            OnElementChanged(new ElementChangedEventArgs<Button>(oldElement, Element));
            if (Element != null)
            {
                Platform.AttachEffects(Element, null, this);
            }
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Button.TextProperty.PropertyName)
            {
                Text = Element.Text;
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    /// <summary>
    /// Holds a bottom tab bar (BottomNavigationView) with one view per page, laid out over the screen's width at its
    /// bottom, the pages' views side by side.
    /// </summary>
    public class TabbedPageRenderer : VisualElementRenderer<TabbedPage>
    {
        public TabbedPageRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
        {
            base.OnElementChanged(e);
            RemoveAllViews();
            if (e.NewElement == null)
            {
                return;
            }

            var screen = Xamarin.Forms.Device.Info.PixelScreenSize;
            var height = (int)(56 * Xamarin.Forms.Device.Info.ScalingFactor);
            var bar = new BottomNavigationView(Context) { Top = (int)screen.Height - height, Width = (int)screen.Width, Height = height };
            var items = new FrameLayout(Context) { Width = bar.Width, Height = height };
            var width = bar.Width / Math.Max(1, e.NewElement.Children.Count);
            // Each tab is only a TextView with the page's title, and no renderer is made for any
            // page, so no page content is shown. The library fills the bar from menu items with
            // icons and shows the current page's view above it.
            foreach (var page in e.NewElement.Children)
            {
                items.AddView(new TextView(Context) { Text = page.Title, Left = items.ChildCount * width, Width = width, Height = height });
            }

            bar.AddView(items);
            AddView(bar);
        }
    }
}

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }

        public ExportRendererAttribute(Type handler, Type target, Type[] supportedVisuals) : base(handler, target, supportedVisuals)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportCellAttribute : HandlerAttribute
    {
        public ExportCellAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportImageSourceHandlerAttribute : HandlerAttribute
    {
        public ExportImageSourceHandlerAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}
