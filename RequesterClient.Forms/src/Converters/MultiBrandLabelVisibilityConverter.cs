/*
 * Shows a label only when its text is non-empty and multi-brand support is enabled in the feature
 * configuration.
 */
using System;
using System.Globalization;
using GalaSoft.MvvmLight.Ioc;
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class MultiBrandLabelVisibilityConverter: StringToVisibilityConverter {
        /// <summary>
        /// Shared by all instances and resolved from SimpleIoc on first use; because of the
        /// &amp;&amp; short-circuit, empty text never triggers that lookup.
        /// </summary>
        static readonly Lazy<IFeatureConfigService> FeatureService = new Lazy<IFeatureConfigService>(() =>
            SimpleIoc.Default.GetInstance<IFeatureConfigService>());

        public override bool Convert(string value, object parameter, CultureInfo culture) =>
            base.Convert(value, parameter,culture) && FeatureService.Value.FeatureConfig.IsMultiBrandEnabled;
    }
}
