using System;

using System.Threading.Tasks;



namespace SelmeVex.TeleService.RequesterClient.Core.Conference

{

    /// <summary>
    /// Joins and leaves conference channels.
    /// </summary>
    public interface IConferenceSignalling

    {

        /// <summary>

        /// Returns true when call has not ended yet, false else.

        /// </summary>

        bool HasConferenceActive { get; }



        /// <summary>
        /// The callback receives every conference message on the channel.
        /// </summary>
        Task Join(string channel, Action<SignallingMessage> onConferenceNotification);



        Task Leave(string channel);

    }

}
