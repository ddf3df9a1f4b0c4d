/*
 * Contract for checking asynchronously whether a URI's port is open within a timeout, optionally
 * forcing a secure connection and using a supplied logger, and for setting up a TCP proxy.
 */
using System;

using System.Threading.Tasks;

using SelmeVex.TeleService.RequesterClient.Core.Logger;



namespace SelmeVex.TeleService.RequesterClient.Core.Common

{

    public interface ITcpSetup

    {

        Task<bool> CheckIfPortIsOpen(Uri uri, bool forceSecureConnection, int timeOutInMs, ILogger customLogger = null);



        void SetupTcpProxy();

    }

}
