// Stand-in for the Awesome.Worker.Base library (not served here): a worker that calls Elapsed once
// every interval on a timer and logs what it throws.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly string _name;
        private readonly ILogger _logger;
        private readonly Timer _timer;

        protected BaseWorker(string name, TimeSpan interval, ILogger logger = null)
        {
            _name = name;
            _logger = logger;
            _timer = new Timer(_ => Run(), null, interval, interval);
        }

        public abstract void Elapsed();

        private void Run()
        {
            try
            {
                Elapsed();
            }
            catch (Exception e)
            {
                _logger?.Error(e, "[{worker}] failed", _name);
            }
        }

        public void Dispose() => _timer.Dispose();
    }
}
