/*
 * Chat cell for the user's own compact messages that keeps a spacer column at a fifth of the
 * content width, recalculating whenever that width changes.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using SelmeVex.TeleService.RequesterClient.Forms.Views.Component;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace SelmeVex.TeleService.RequesterClient.Forms.Pages.Incident.Templates
{
	public partial class ChatViewMineMessageCompactTemplate : ChatViewCell
	{
		public ChatViewMineMessageCompactTemplate()
		{
			InitializeComponent();

			Content.PropertyChanged += OnContentPropertyChanged;
		}

		void OnContentPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Other property changes are ignored, since only width affects the spacer.
			if (e.PropertyName != VisualElement.WidthProperty.PropertyName)
				return;

			// For example, a 300-unit-wide content gives a 60-unit spacer.
			spacerColumn.Width = new GridLength(Content.Width * 0.2f, GridUnitType.Absolute);
			// Only on Android is the cell asked to re-measure after the column change.
			if (Device.RuntimePlatform == "Android")
				ForceUpdateSize();
		}
	}
}
