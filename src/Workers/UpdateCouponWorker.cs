/*
 * Declares a worker type whose constructor passes its name, run interval and optional logger
 * unchanged to the BaseWorker constructor, and which overrides the base Elapsed method.
 */
using System;
using Awesome.Worker.Base;
using Serilog;

namespace Plugin.App.Workers
{
    public class UpdateCouponWorker : BaseWorker
    {

        /// <inheritdoc />
        public UpdateCouponWorker(string name, TimeSpan interval, ILogger logger = null)
            : base(name, interval, logger)
        {
        }

        /// <inheritdoc />
        public override void Elapsed()
        {
        }
    }
}
