/*
 * Page that creates a TViewType as Content on construction and prefers that view's binding context
 * over its own.
 */
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Common
{
    public class SinglePage<TViewType> : BaseSinglePage where TViewType : ContentView, new(){
        public SinglePage()
        {
            Content = new TViewType();
        }
        
        public new object BindingContext => Content?.BindingContext ?? base.BindingContext;
    }    
}
