using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    /// <summary>
    /// In Line (drawing) mode the back button becomes a cross, and otherwise an arrow.
    /// </summary>
    public class ImagePreviewBackButtonImageConverter : GenericValueConverter<AnnotationMode, string>
    {
        public override string Convert(AnnotationMode value, object parameter, CultureInfo culture)
        {
            return value == AnnotationMode.Line ? ImageResources.IconCrossWhite : ImageResources.ArrowWhite;
        }
    }
}
