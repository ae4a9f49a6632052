/*
 * xUnit tests that each start a local echo server on their own port and run a
 * WebSocketMessageService against it. The class is the service's logger. It turns callbacks, which
 * may come on other threads, into AutoResetEvent signals and a BlockingCollection queue, so each
 * test waits on them with a timeout. Dispose stops the service and then the server.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using CYTELOR.Interface;
using Xunit;

namespace CYTELOR.WebSocketMessageService.Tests
{
    public class WebSocketMessageServiceTests : ILogger, IDisposable
    {
        /// <summary>
        /// Each Set releases one WaitOne and then resets, so two waits in a row need two separate
        /// events.
        /// </summary>
        private AutoResetEvent _connected = new(false);
        private AutoResetEvent _disconnected = new(false);
        private AutoResetEvent _errorWritten = new(false);
        private BlockingCollection<byte[]> _received = new();
        private Exception _exception;
        private IDisposable _server;
        private WebSocketMessageService _service;

        void ILogger.WriteException(Exception exc)
        {
            _exception = exc;
        }

        void ILogger.WriteError(string message)
        {
            _errorWritten.Set();
        }

        /// <summary>
        /// Starts the server before the service, and fails the test unless a connection is
        /// signalled within 5 seconds.
        /// </summary>
        private void Open(int port)
        {
            _server = EchoServer.Program.Start("http://127.0.0.1:" + port + "/");
            _service = new WebSocketMessageService(this, "ws://127.0.0.1:" + port + "/echo");
            _service.OnChanelConnected += () => _connected.Set();
            _service.OnChanelDisconnected += () => _disconnected.Set();
            _service.OnReceivedMessageContent += _received.Add;
            _service.Open();
            Assert.True(_connected.WaitOne(5000));
        }

        public void Dispose()
        {
            _service.Dispose();
            _server.Dispose();
        }

        [Fact]
        public void OpenConnectsAndMessagesComeBack()
        {
            Open(4650);
            Assert.True(_service.IsConnected());
            Assert.True(_service.SendMessage("hello"));
            Assert.True(_service.SendMessage(new byte[] { 0, 1, 255 }));
            Assert.True(_received.TryTake(out byte[] text, 5000));
            Assert.Equal("hello"u8.ToArray(), text);
            Assert.True(_received.TryTake(out byte[] binary, 5000));
            Assert.Equal(new byte[] { 0, 1, 255 }, binary);
        }

        [Fact]
        public void NothingIsSentBeforeOpenOrAfterClose()
        {
            var unopened = new WebSocketMessageService(this, null);
            Assert.False(unopened.IsConnected());
            Assert.False(unopened.SendMessage("hello"));
            Assert.False(unopened.SendMessage(new byte[] { 1 }));

            Open(4651);
            _service.Close();
            Assert.True(_disconnected.WaitOne(5000));
            Assert.False(_service.IsConnected());
            Assert.False(_service.SendMessage("hello"));
        }

        [Fact]
        public void WatchTimerConnectsAgain()
        {
            Open(4652);
            // Added after the first connect, so this handler runs only on later connects, after
            // the earlier handler has already signalled.
            _service.OnChanelConnected += () => { _service.SendMessage("hello"); Thread.Sleep(500); };
            _server.Dispose();
            Assert.True(_disconnected.WaitOne(10000));
            _server = EchoServer.Program.Start("http://127.0.0.1:4652/");
            // The first wait takes the reconnect signal; the second needs one more connect event
            // within 5 seconds.
            Assert.True(_connected.WaitOne(15000) && _connected.WaitOne(5000));
        }

        [Fact]
        public void ClientErrorsReachTheLogger()
        {
            var thrown = new Exception();
            Open(4653);
            // Runs after the queueing handler; the test expects the throw to give a WriteError
            // call and the same exception object in WriteException.
            _service.OnReceivedMessageContent += messageContent => throw thrown;
            Assert.True(_service.SendMessage("hello"));
            Assert.True(_errorWritten.WaitOne(5000));
            Assert.Same(thrown, _exception);
        }
    }
}
