/*
 * Keeps the activity indicator running for every remote peer state except the one showing the
 * stopped conference layout.
 */
using System;
using System.Globalization;
using SelmeVex.TeleService.RequesterClient.Core.Media;

namespace SelmeVex.TeleService.RequesterClient.Forms.Converters {
    public class PeerStateToActivitiyIndicatorConverter: GenericValueConverter<RemotePeerState,bool> {
        public override bool Convert(RemotePeerState value, object parameter, CultureInfo culture) => value != RemotePeerState.ShowingStoppedConferenceLayout;
    }
}
