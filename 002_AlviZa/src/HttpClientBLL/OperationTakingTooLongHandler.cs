using System;
using System.Threading;
using System.Threading.Tasks;
using AlviZa.HttpClientBLL.RequestTypes;
using AlviZa.SoldaToServerBLL;

namespace AlviZa.HttpClientBLL
{
    /// <summary>
    /// Runs one slow call (a folder listing) and, each time it has taken timeoutSeconds more,
    /// asks through tooLong whether to give up. Giving up cancels the call and gives default(T).
    /// If the question was asked, done is called once the call ends.
    /// </summary>
    public class OperationTakingTooLongHandler<T>
    {
        private readonly string _path;
        private readonly SoldaToServer _server;
        private readonly Func<string, bool> _tooLong;
        private readonly Action<string> _done;
        private readonly int _timeoutSeconds;
        private volatile bool _stopped;

        public OperationTakingTooLongHandler(string path, SoldaToServer server, Func<string, bool> tooLong,
            Action<string> done, int timeoutSeconds)
        {
            _path = path;
            _server = server;
            _tooLong = tooLong;
            _done = done;
            _timeoutSeconds = Math.Max(timeoutSeconds, 1);
        }

        public T Execute(Request request)
        {
            if (request.CancellationTokenSource == null)
            {
                request.CancellationTokenSource = new CancellationTokenSource();
            }

            Task<T> call = _server.Client.GetAsync<T>(request);
            bool asked = false;
            try
            {
                while (Task.WaitAny(new Task[] { call }, TimeSpan.FromSeconds(_timeoutSeconds)) < 0)
                {
                    if (_stopped) continue;
                    asked = true;
                    if (_tooLong(_path))
                    {
                        request.CancellationTokenSource.Cancel();
                        return default(T);
                    }
                }
                return call.GetAwaiter().GetResult();
            }
            finally
            {
                if (asked) _done(_path);
            }
        }

        /// <summary>No more questions for this call.</summary>
        public void Stop()
        {
            _stopped = true;
        }
    }
}
