/*
 * Serves HTTP requests on the loopback address with a fixed pool of worker threads. One listener
 * thread starts asynchronous accepts. Each callback puts the accepted context on a shared queue
 * under a lock and signals _ready. Workers wait on _ready, take contexts from the queue and raise
 * ProcessRequest. The manual-reset _stop event is shared by all threads, so one Stop call ends
 * both the listener loop and every worker. Subscribe to ProcessRequest before Start; with no
 * handler, each request fails with a null reference, which is logged, and the connection is
 * aborted.
 */
using Resto.Front.Api.GarvaVex.Logger;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Resto.Front.Api.GarvaVex
{
    public class HttpServer : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger("HttpServer");

        private readonly HttpListener _listener;
        private readonly Thread _listenerThread;
        private readonly Thread[] _workers;
        private readonly ManualResetEvent _stop, _ready;
        /// <summary>
        /// Also serves as the lock object shared by the accept callback and the workers.
        /// </summary>
        private Queue<HttpListenerContext> _queue;

        public event Action<HttpListenerContext> ProcessRequest;

        public HttpServer(int maxThreads)
        {
            // maxThreads sets the worker count. With zero, requests are queued but never handled;
            // a negative value makes the array allocation throw.
            _workers = new Thread[maxThreads];
            _queue = new Queue<HttpListenerContext>();
            _stop = new ManualResetEvent(false);
            _ready = new ManualResetEvent(false);

            _listener = new HttpListener();
            _listenerThread = new Thread(HandleRequests);

        }


        public void Start(int port)
        {
            _listener.Prefixes.Add($@"http://127.0.0.1:{port}/");
            _listener.Start();
            _listenerThread.Start();

            for (int i = 0; i < _workers.Length; i++)
            {
                _workers[i] = new Thread(Worker);
                _workers[i].Start();
            }

            _logger.SignedInfo($@"Server on port {port} started!");
        }

        public void Dispose()
        {
            Stop();
        }

        public void Stop()
        {
            _stop.Set();
            // Joining a thread that was never started throws, so this guard lets Stop run before
            // Start.
            if (_listenerThread.IsAlive)
                _listenerThread.Join();
            // Slots stay null until Start fills them, hence the null-conditional Join.
            foreach (Thread worker in _workers)
                worker?.Join();
            if (_listener.IsListening)
                _listener.Stop();


        }

        private void HandleRequests()
        {
            while (_listener.IsListening)
            {
                var context = _listener.BeginGetContext(ContextReady, null);

                // WaitAny returns the index of a signaled handle. Index 0 is _stop, so the loop
                // exits; otherwise an accept finished and the next one begins.
                if (0 == WaitHandle.WaitAny(new WaitHandle[] { _stop, context.AsyncWaitHandle }))
                    return;
            }
        }

        private void ContextReady(IAsyncResult ar)
        {
            try
            {
                lock (_queue)
                {
                    // EndGetContext throws once the listener is stopped, and the empty catch below
                    // swallows that.
                    _queue.Enqueue(_listener.EndGetContext(ar));
                    _ready.Set();
                }
            }
            catch { }

        }

        private void Worker()
        {
            WaitHandle[] wait = new[] { _ready, _stop };
            // When both events are set, WaitAny returns the lower index, _ready. Workers therefore
            // drain the queue first and only exit on _stop after _ready has been reset.
            while (0 == WaitHandle.WaitAny(wait))
            {
                HttpListenerContext context;
                lock (_queue)
                {
                    if (_queue.Count > 0)
                        context = _queue.Dequeue();
                    else
                    {
                        // _ready is manual-reset and stays signaled until a worker finds the queue
                        // empty and clears it here.
                        _ready.Reset();
                        continue;
                    }
                }

                try
                {
                    // Runs outside the lock so one slow request does not hold up the other
                    // workers; an exception is logged, the connection is dropped and the worker
                    // continues.
                    ProcessRequest(context);
                }
                catch (Exception e)
                {
                    _logger.SignedError("Error on process request", e);
                    context.Response.Abort();
                }

            }
        }

    }
}
