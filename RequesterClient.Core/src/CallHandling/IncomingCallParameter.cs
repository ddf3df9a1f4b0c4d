/*
 * Holds a user id and a user name, both fixed in the constructor and exposed through getter-only
 * properties.
 */
using System;



namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    public class IncomingCallParameter

    {

        public IncomingCallParameter(Guid userId, string userName)

        {

            this.UserId = userId;

            this.UserName = userName;

        }



        public Guid UserId { get; }

        public string UserName { get; }

    }

}
