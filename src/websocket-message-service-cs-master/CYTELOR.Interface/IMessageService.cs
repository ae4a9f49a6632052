/*
 * Defines the contract for a message channel: callbacks for connect, disconnect and received
 * bytes, a connection check, and byte or string sends that report success, plus an error and
 * exception logger.
 */
using System;

namespace CYTELOR.Interface
{
    public delegate void ChanelConnected();
    public delegate void ChanelDisconnected();
    public delegate void ReceivedMessageContent(byte[] messageContent);

    public interface IMessageService
    {
        event ChanelConnected OnChanelConnected;
        event ChanelDisconnected OnChanelDisconnected;
        event ReceivedMessageContent OnReceivedMessageContent;

        bool IsConnected();
        bool SendMessage( byte[] messageContent );
        bool SendMessage( string messageContent );
    }

    public interface ILogger
    {
        void WriteException(Exception exc);
        void WriteError(string message);
    }
}
