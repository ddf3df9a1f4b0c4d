/*
 * Holds one incident status as a toggleable filter option, with a selection flag that raises
 * change notification and a command that flips it.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using SelmeVex.TeleService.RequesterClient.Core.Utils;

namespace SelmeVex.TeleService.RequesterClient.Core.Model.Incident
{
    public class IncidentListFilterStatusModel : ObservableObject
    {
        private bool isSelected;

        public IncidentStatus Status { get; }

        public ICommand SelectCommand { get; }

        public bool IsSelected
        {
            get => isSelected;
            set => Set(ref isSelected, value);
        }

        public IncidentListFilterStatusModel(IncidentStatus status, bool isSelected = false)
        {
            Status = status;
            IsSelected = isSelected;
            // Each run inverts IsSelected, so repeated taps alternate between selected and
            // unselected.
            SelectCommand = new SafeCommand(() => IsSelected = !IsSelected);
        }
    }
}
