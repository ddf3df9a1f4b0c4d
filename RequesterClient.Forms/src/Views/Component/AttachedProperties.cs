/*
 * Attached properties that let any VisualElement be hidden by permission and feature-toggle
 * checks, plus a SmartHelpTarget value that is only stored. Setting Permission, FeatureToggle or
 * InvertFeature runs HandleAttachedPropertyChanged, which recomputes IsVisible from all three
 * values and subscribes the element to its own PropertyChanged. From then on
 * ElementVisibilityPropertyChanged repeats the check whenever IsVisible turns true, so a later
 * write or binding cannot keep an element visible whose check fails. Both paths share
 * HasPermissionAndFeatureIsEnabled, which asks the account manager and feature config resolved
 * from SimpleIoc.
 */
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using SelmeVex.TeleService.RequesterClient.Core.Manager;
using SelmeVex.TeleService.RequesterClient.Forms.Views.SmartHelp;
using TeleService.Shared.Permissions;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    public static class AttachedProperties
    {
        /// <summary>
        /// Permission.None is the default and means no permission check is made.
        /// </summary>
        public static readonly BindableProperty PermissionProperty =
            BindableProperty.CreateAttached("Permission", typeof(Permission), typeof(VisualElement), Permission.None,
                BindingMode.TwoWay, propertyChanged: HandleAttachedPropertyChanged);

        public static Permission GetPermission(BindableObject view)
        {
            return (Permission) view.GetValue(PermissionProperty);
        }

        public static void SetPermission(BindableObject view, Permission value)
        {
            view.SetValue(PermissionProperty, value);
        }

        public static readonly BindableProperty FeatureToggleProperty =
            BindableProperty.CreateAttached("FeatureToggle", typeof(ToggleableFeature), typeof(VisualElement),
                ToggleableFeature.None, BindingMode.TwoWay, propertyChanged: HandleAttachedPropertyChanged);

        public static ToggleableFeature GetFeatureToggle(BindableObject view)
        {
            return (ToggleableFeature) view.GetValue(FeatureToggleProperty);
        }

        public static void SetFeatureToggle(BindableObject view, ToggleableFeature value)
        {
            view.SetValue(FeatureToggleProperty, value);
        }

        /// <summary>
        /// When true and a feature is set, the feature check is negated, so the element shows only
        /// while that feature is disabled; with FeatureToggle None it has no effect.
        /// </summary>
        public static readonly BindableProperty InvertFeatureProperty =
            BindableProperty.CreateAttached("InvertFeature", typeof(bool), typeof(VisualElement), false,
                BindingMode.TwoWay, propertyChanged: HandleAttachedPropertyChanged);

        public static bool GetInvertFeature(BindableObject view)
        {
            return (bool) view.GetValue(InvertFeatureProperty);
        }

        public static void SetInvertFeature(BindableObject view, bool value)
        {
            view.SetValue(InvertFeatureProperty, value);
        }

        /// <summary>
        /// Has no change callback, so setting it never touches visibility; the value defaults to
        /// null.
        /// </summary>
        public static readonly BindableProperty SmartHelpTargetProperty =
            BindableProperty.CreateAttached("SmartHelpTarget", typeof(HelpTarget), typeof(VisualElement), null);

        public static HelpTarget GetSmartHelpTarget(BindableObject view)
        {
            return (HelpTarget) view.GetValue(SmartHelpTargetProperty);
        }

        public static void SetSmartHelpTarget(BindableObject view, HelpTarget value)
        {
            view.SetValue(SmartHelpTargetProperty, value);
        }

        /// <summary>
        /// Shared change callback of the three visibility properties; bindables that are not a
        /// VisualElement are ignored.
        /// </summary>
        private static void HandleAttachedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is VisualElement element)
            {
                //Set Visibility Depending on Features and Permission and InvertFeature
                var permission = GetPermission(bindable);
                var feature = GetFeatureToggle(bindable);
                var invertFeature = GetInvertFeature(bindable);

                // The changed property's new value overrides what the getter returned; a bool
                // newValue matches neither check, so InvertFeature always comes from the getter.
                if (newValue is Permission newPermission)
                {
                    permission = newPermission;
                }

                if (newValue is ToggleableFeature newFeature)
                {
                    feature = newFeature;
                }

                // Detached while this method sets IsVisible, so its own write does not reach
                // ElementVisibilityPropertyChanged. Removing before adding also keeps one handler
                // per element.
                element.PropertyChanged -= ElementVisibilityPropertyChanged;
                // In inverted mode the result is written directly and can make the element
                // visible; otherwise it is ANDed with the current IsVisible, so it can hide but
                // never show the element. Example: Permission None and feature None give true, so
                // IsVisible stays as it was.
                if (invertFeature && feature != ToggleableFeature.None)
                {
                    element.IsVisible =
                        HasPermissionAndFeatureIsEnabled(permission, feature, invertFeature);
                }
                else
                {
                    element.IsVisible =
                        HasPermissionAndFeatureIsEnabled(permission, feature, invertFeature) && element.IsVisible;
                }

                element.PropertyChanged += ElementVisibilityPropertyChanged;
            }
        }

        /// <summary>
        /// Runs whenever IsVisible has changed to true on an element using these properties; if
        /// the check fails it sets IsVisible back to false.
        /// </summary>
        private static void ElementVisibilityPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other properties and changes to false are ignored, which also stops the write of
            // false below from re-running the check.
            if (!(sender is VisualElement element) || e.PropertyName != VisualElement.IsVisibleProperty.PropertyName || !element.IsVisible)
            {
                return;
            }

            var permission = GetPermission(element);
            var feature = GetFeatureToggle(element);
            var invertFeature = GetInvertFeature(element);

            if (!HasPermissionAndFeatureIsEnabled(permission, feature, invertFeature))
            {
                element.IsVisible = false;
            }
        }

        private static bool HasPermissionAndFeatureIsEnabled(Permission permission, ToggleableFeature feature,
            bool invertFeature)
        {
            // Feature None skips the lookup, so IFeatureConfigService is only resolved when a
            // feature is set.
            bool featureIsEnabled =
                feature == ToggleableFeature.None || SimpleIoc.Default.GetInstance<IFeatureConfigService>().FeatureConfig
                    .IsFeatureEnabled(feature);

            if (invertFeature && feature != ToggleableFeature.None)
            {
                featureIsEnabled = !featureIsEnabled;
            }

            // The same short-circuit applies to permissions. Example: a disabled feature with
            // invertFeature true gives featureIsEnabled true, and with Permission None the result
            // is true.
            return (permission == Permission.None ||
                    SimpleIoc.Default.GetInstance<IAccountManager>().HasPermission(permission))
                   && featureIsEnabled;
        }
    }
}
