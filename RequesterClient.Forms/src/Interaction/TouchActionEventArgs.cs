/*
 * Immutable record of one pointer event. It carries the event's id, action type, location, whether
 * contact is made and which mouse button was used, and all of these are fixed by the constructor.
 */
using System;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Interaction
{
	public class TouchActionEventArgs : EventArgs
	{
        public TouchActionEventArgs(long id, TouchActionType type, Point location, bool isInContact, MouseButtonType mouseButtonType)
        {
            Id = id;
            Type = type;
            Location = location;
            IsInContact = isInContact;
            MouseButtonType = mouseButtonType;
        }

        public long Id { private set; get; }

        public TouchActionType Type { private set; get; }

        public Point Location { private set; get; }

        public bool IsInContact { private set; get; }

        public MouseButtonType MouseButtonType { private set; get; }
    }
}
