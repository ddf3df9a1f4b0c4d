/*
 * Connects an image preview view model to the page's media edit view while the page is visible. On
 * appearing, the view's handlers subscribe to the model's bitmap and canvas change events, and a
 * bitmap that is already loaded is drawn at once; on disappearing, the same handlers are
 * unsubscribed.
 */
using System;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Interaction;
using SelmeVex.TeleService.RequesterClient.Core.ViewModel.Media;
using SelmeVex.TeleService.RequesterClient.Forms.Pages.Common;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Annotations;
using Xamarin.Forms.Xaml;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Media
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImagePreviewPageView : PageView
    {
        public ImagePreviewPageView()
        {
            InitializeComponent();
        }
        
        public override void CustomOnAppearing()
        {
            base.CustomOnAppearing();
            // With any other binding context, nothing is subscribed or drawn.
            if (!(BindingContext is ImagePreviewViewModel viewModel))
            {
                return;
            }
            
            viewModel.ResourceBitmapChanged += MediaEditView.ImageChanged;
            viewModel.BackgroundCanvasChanged += MediaEditView.RefreshBackgroundCanvas;
            viewModel.AnnotationCanvasChanged += MediaEditView.RefreshAnnotationCanvas;
            viewModel.UICanvasChanged += MediaEditView.RefreshUICanvas;

            // The events only report later changes, so an existing bitmap is replayed here: the
            // image first, then each canvas layer.
            if (viewModel.ResourceBitmap != null)
            {
                MediaEditView.ImageChanged(this, new BitmapChangedEventArgs(viewModel.ResourceBitmap, viewModel.ViewerMode));
                MediaEditView.RefreshBackgroundCanvas(this, new EventArgs());
                MediaEditView.RefreshAnnotationCanvas(this, new EventArgs());
                MediaEditView.RefreshUICanvas(this, new EventArgs());
            }
        }

        public override void CustomOnDisappearing()
        {
            base.CustomOnDisappearing();
            if(!(BindingContext is ImagePreviewViewModel viewModel))
            {
                return;
            }
            
            // This removes the handlers added on appearing, so the model stops redrawing the
            // hidden view.
            viewModel.ResourceBitmapChanged -= MediaEditView.ImageChanged;
            viewModel.BackgroundCanvasChanged -= MediaEditView.RefreshBackgroundCanvas;
            viewModel.AnnotationCanvasChanged -= MediaEditView.RefreshAnnotationCanvas;
            viewModel.UICanvasChanged -= MediaEditView.RefreshUICanvas;
        }
    }
}
