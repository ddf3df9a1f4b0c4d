using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Resources;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters
{
    /// <summary>
    /// In Line (drawing) mode the back button shows an arrow, and otherwise the chat icon.
    /// </summary>
    public class AnnotationsBackButtonImageConverter : GenericValueConverter<AnnotationMode, string>
    {
        public override string Convert(AnnotationMode value, object parameter, CultureInfo culture)
        {
            return value == AnnotationMode.Line ? ImageResources.ArrowWhite : ImageResources.IconChatWhite;
        }
    }
}
