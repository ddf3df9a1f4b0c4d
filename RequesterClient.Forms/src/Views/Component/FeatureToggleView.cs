/*
 * Builds, on each change of binding context to an IFeatureConfig, a two-column grid with one
 * editing row per setting. There is a Switch for each ToggleableFeature value, a Picker for each
 * enum property, and an Entry for each int and each string property. The properties are found by
 * reflection on the IFeatureConfig interface type rather than on the concrete context. Every
 * control binds two-way by property name against the config. The switches go through
 * FeatureDictionaryConverter, which reads and writes the config's FeatureToggles dictionary. The
 * rows are rebuilt from scratch on each qualifying change.
 */
using SelmeVex.TeleService.RequesterClient.Core.FeatureToggle;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component
{
    public class FeatureToggleView : Grid
    {
        public FeatureToggleView()
        {
            // Two equal star columns: labels go in column 0 and editors in column 1.
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            
            // Any other context, null included, leaves the existing rows as they are.
            if (!(BindingContext is IFeatureConfig config))
            {
                return;
            }
            
            // The converter keeps the dictionary instance read at this moment, and every switch
            // writes into it.
            var converter = new FeatureDictionaryConverter(config.FeatureToggles);
            
            Children.Clear();
            RowDefinitions.Clear();

            // Collects enum properties declared on the interfaces IFeatureConfig inherits, then
            // adds its own; Union drops duplicates. The int and string lists come only from
            // IFeatureConfig's own declaration.
            var enums = typeof(IFeatureConfig).GetTypeInfo().ImplementedInterfaces
                .SelectMany(i => i.GetProperties().Where(p => p.PropertyType.GetTypeInfo().IsEnum)).ToList();
            enums = enums.Union(typeof(IFeatureConfig).GetRuntimeProperties()
                .Where(p => p.PropertyType.GetTypeInfo().IsEnum)).ToList();
            
            var ints = typeof(IFeatureConfig).GetRuntimeProperties().Where(p => p.PropertyType == typeof(int)).ToList();
            var strings = typeof(IFeatureConfig).GetRuntimeProperties()
                .Where(p => p.PropertyType == typeof(string)).ToList();

            // One Auto row per control, e.g. 3 feature values, 1 enum, 2 ints and 1 string give 7
            // rows.
            var numberOfRows = Enum.GetValues(typeof(ToggleableFeature)).Length
                               + enums.Count
                               + ints.Count
                               + strings.Count;

            for (int i = 0; i < numberOfRows; i++)
            {
                RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }


            // A single row index carries across all four loops, so the sections stack as features,
            // enums, ints, then strings.
            var j = 0;
            foreach (var feature in Enum.GetValues(typeof(ToggleableFeature)).Cast<ToggleableFeature>())
            {
                var label = new Label {Text = feature.ToString(), VerticalTextAlignment = TextAlignment.Center};
                var valueSwitch = new Switch();
                // Every switch binds the same FeatureToggles path; the feature passed as converter
                // parameter selects its dictionary key.
                valueSwitch.SetBinding(Switch.IsToggledProperty, new Binding(nameof(config.FeatureToggles), BindingMode.TwoWay, converter, feature));
                Children.Add(label, 0, j);
                Children.Add(valueSwitch, 1, j);
                j++;
            }

            foreach (var enumInfo in enums)
            {
                // The label shows the enum type's name, not the property's name.
                var label = new Label {Text = enumInfo.PropertyType.Name, VerticalTextAlignment = TextAlignment.Center};
                var picker = new Picker {ItemsSource = Enum.GetValues(enumInfo.PropertyType)};
                picker.SetBinding(Picker.SelectedItemProperty, new Binding(enumInfo.Name, BindingMode.TwoWay));
                Children.Add(label, 0, j);
                Children.Add(picker, 1, j);
                j++;
            }
            
            foreach (var intInfo in ints)
            {
                var label = new Label {Text = intInfo.Name, VerticalTextAlignment = TextAlignment.Center};
                var entry = new BorderlessEntry();
                entry.SetBinding(Entry.TextProperty, intInfo.Name, BindingMode.TwoWay, new IntToStringConverter());
                Children.Add(label, 0, j);
                Children.Add(entry, 1, j);
                j++;
            }
            
            foreach (var stringInfo in strings)
            {
                var label = new Label {Text = stringInfo.Name, VerticalTextAlignment = TextAlignment.Center};
                var entry = new BorderlessEntry();
                entry.SetBinding(Entry.TextProperty, stringInfo.Name, BindingMode.TwoWay);
                Children.Add(label, 0, j);
                Children.Add(entry, 1, j);
                j++;
            }

        }

        private class IntToStringConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value.ToString();
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Text that does not parse, such as "12a" or an empty entry, writes 0 back.
                return int.TryParse(value.ToString(), out var intValue) ? intValue : 0;
            }
        }

        private class FeatureDictionaryConverter : IValueConverter
        {
            private readonly Dictionary<ToggleableFeature, bool> featureDictionary;
            
            public FeatureDictionaryConverter(Dictionary<ToggleableFeature, bool> featureDictionary)
            {
                this.featureDictionary = featureDictionary;
            }
            
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (parameter is ToggleableFeature feature)
                {
                    // A feature missing from the dictionary shows as off.
                    return featureDictionary.ContainsKey(feature) && featureDictionary[feature];
                }

                return false;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (parameter is ToggleableFeature feature)
                {
                    // Writes straight into the shared dictionary and returns that same instance,
                    // so the two-way binding sets FeatureToggles to the object it already holds.
                    featureDictionary[feature] = (bool) value;
                }

                return featureDictionary;
            }

        }
    }
}
