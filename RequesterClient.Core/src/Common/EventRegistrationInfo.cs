/*
 * An immutable value that bundles an event's reflection metadata, the object owning the event and
 * a handler delegate. Only the constructor sets these three.
 */
using System;
using System.Reflection;

namespace SelmeVex.TeleService.RequesterClient.Core.Common
{
    internal struct EventRegistrationInfo
    {
        internal EventInfo EventInfo { get; }
        internal Delegate EventHandler { get; }
        internal object ParentObject { get; }

        internal EventRegistrationInfo(EventInfo eventInfo, object parentObject, Delegate eventHandler)
        {
            EventInfo = eventInfo;
            EventHandler = eventHandler;
            ParentObject = parentObject;
        }
    }
}
