/*
 * Wraps a websocket-sharp client as a message service. Open creates the client, hooks its events,
 * tries one connection, then starts a watchdog timer that pings every 5 seconds and reconnects
 * when the ping fails. Client open, close and message events are passed on as the service's
 * connected, disconnected and received events. Sends return true only while the socket is in the
 * Open state. Close and Dispose stop the watchdog first and then close the socket.
 */
using System;
using WebSocketSharp;
using CYTELOR.Interface;
using System.Threading;

namespace CYTELOR.WebSocketMessageService
{
    public class WebSocketMessageService : IMessageService, IDisposable
    {
        #region private members

        private string _serviceURL                               = null;
        private WebSocket _webSocketClient                       = null;
        private Timer _checkConnectionStateTimer                 = null;
        /// <summary>
        /// Holds 1 while a watchdog tick is running and 0 otherwise. It is a long so
        /// Interlocked.Exchange can swap it atomically.
        /// </summary>
        private long _checkConnectionTimerRunning                = 0;
        private ILogger _logger                                  = null;

        #endregion

        #region CYTELOR Websocket Message Service methods

        public WebSocketMessageService(ILogger logger, string serviceURL)
        {
            _logger = logger;
            _serviceURL = serviceURL;
        }

        public void Open()
        {
            _webSocketClient = new WebSocket(_serviceURL);
            _webSocketClient.OnMessage += WebSocket_OnMessage;
            _webSocketClient.OnError += WebSocket_OnError;
            _webSocketClient.OnClose += WebSocket_OnClose;
            _webSocketClient.OnOpen += WebSocket_OnOpen;

            // A failed first connection is only logged. The watchdog retries it on its first tick.
            try
            {
                _webSocketClient.Connect();
            }
            catch(Exception exc)
            {
                if (_logger != null)
                {
                    _logger.WriteException(exc);
                }
            }

            // Fires first after 5000 ms, then every 5000 ms on a thread-pool thread.
            _checkConnectionStateTimer = new Timer((object state) =>
            {
                // If the previous tick is still running, for example blocked in Connect, this tick
                // skips all its work instead of overlapping.
                if(Interlocked.Exchange(ref _checkConnectionTimerRunning, 1) == 0)
                {
                    bool isAlive = false;

                    if((_webSocketClient != null) && (_webSocketClient.ReadyState == WebSocketState.Open))
                    {
                        isAlive = _webSocketClient.Ping();
                    }

                    if(!isAlive)
                    {
                        // Raised on every failed tick, on top of any event from WebSocket_OnClose,
                        // so subscribers can see repeated disconnects.
                        OnChanelDisconnected?.Invoke();

                        if(_webSocketClient != null)
                        {
                            try
                            {
                                _webSocketClient.Connect();
                            }
                            catch(Exception exc)
                            {
                                _logger?.WriteException(exc);
                            }

                            // Connect may return without an open socket, so the result is checked
                            // with a second ping.
                            isAlive = _webSocketClient.Ping();

                            if(isAlive)
                            {
                                OnChanelConnected?.Invoke();
                            }
                        }
                    }

                    // Clears the flag so later ticks can run.
                    Interlocked.Exchange(ref _checkConnectionTimerRunning, 0);
                }
            }, null, 5000, 5000);
        }

        public void Close()
        {
            // Stops the watchdog before closing so it does not reconnect the socket being closed.
            _checkConnectionStateTimer?.Dispose();
            _checkConnectionStateTimer = null;

            if (_webSocketClient != null)
            {
                _webSocketClient.Close();
            }
        }

        public void Dispose()
        {
            Close();
        }

        #endregion

        #region IMessageService implementation

        public event ChanelConnected OnChanelConnected;
        public event ChanelDisconnected OnChanelDisconnected;
        public event ReceivedMessageContent OnReceivedMessageContent;

        public bool IsConnected()
        {
            return ((_webSocketClient != null) && (_webSocketClient.ReadyState == WebSocketState.Open));
        }

        /// <summary>
        /// True means the data was handed to the client while it was open, not that the peer
        /// received it.
        /// </summary>
        public bool SendMessage( byte[] messageContent )
        {
            if ((_webSocketClient != null) && (_webSocketClient.ReadyState == WebSocketState.Open))
            {
                _webSocketClient.Send(messageContent);

                return true;
            }

            return false;
        }

        public bool SendMessage( string messageContent )
        {
            if ((_webSocketClient != null) && (_webSocketClient.ReadyState == WebSocketState.Open))
            {
                _webSocketClient.Send(messageContent);

                return true;
            }

            return false;
        }

        #endregion

        #region callbacks from websocket client

        private void WebSocket_OnMessage(object sender, MessageEventArgs e)
        {
            // Passes the raw payload bytes, so text frames also arrive as bytes.
            OnReceivedMessageContent?.Invoke(e.RawData);
        }

        private void WebSocket_OnError(object sender, ErrorEventArgs e)
        {
            if (_logger != null)
            {
                _logger.WriteException(e.Exception);
                // Logs both the exception and the message the client reported.
                _logger.WriteError(e.Message);
            }
        }

        private void WebSocket_OnClose(object sender, CloseEventArgs e)
        {
            OnChanelDisconnected?.Invoke();
        }

        private void WebSocket_OnOpen(object sender, EventArgs e)
        {
            OnChanelConnected?.Invoke();
        }

        #endregion
    }
}
