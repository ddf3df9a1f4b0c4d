/*
 * Exception that carries an integer error code with its message; IceServerCache throws it with
 * code -1 when fetching ICE servers fails.
 */
using System;



namespace SelmeVex.TeleService.RequesterClient.Core.CallHandling

{

    public class SignalException : Exception

    {

        public SignalException(int errorCode, string errorMessage) : base(errorMessage)

        {

            this.ErrorCode = errorCode;

        }



        public int ErrorCode { get; }

    }

}
