using System;
using System.Collections.Generic;
using SelmeVex.TeleService.RequesterClient.Core.Model.Incident;

namespace SelmeVex.TeleService.RequesterClient.Core.ViewModel.CallHandling
{
    /// <summary>
    /// Navigation parameter of the ended call page.
    /// </summary>
    public class CallEndedParameter
    {
        /// <summary>
        /// conferenceException is null when the call ended normally.
        /// </summary>
        public CallEndedParameter(IEnumerable<ProfileModel> profileModels, Exception conferenceException, bool automaticClosing)
        {
            ProfileModels = profileModels;
            ConferenceException = conferenceException;
            AutomaticClosing = automaticClosing;
        }

        /// <summary>
        /// The participants of the ended call.
        /// </summary>
        public IEnumerable<ProfileModel> ProfileModels { get; }

        /// <summary>
        /// The error that ended the call, if any; it selects the message shown.
        /// </summary>
        public Exception ConferenceException { get; }

        /// <summary>
        /// Whether the page closes itself after a few seconds.
        /// </summary>
        public bool AutomaticClosing { get; }
    }
}
