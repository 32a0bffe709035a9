/*
 * Raises a simulated user error after card failures. It listens to card events, and when bit 0 of
 * the global Options value is set and a failure carries a non-blank MS error id, it waits one
 * second and asks the acquisition controller to raise a user error. The subscription is made in
 * the constructor, which auto-activation runs when the container is built.
 */
using System;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.GhCard.Events;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Utilities;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Simulate
{
    [ExcludeFromCodeCoverage]
    public class SimulationManager
    {
        private const string NoMoreEventsMessage = "No more events";
        private readonly GlobalData _globalData;
        private readonly IAcquisitionController _acquisitionController;
        private readonly ILogger _logger;

        public SimulationManager(GlobalData data,
            IAcquisitionController acquisitionController,
            ISubjectWrapper<GhCardEventArgsBase> subject,
            IGlobalLogger logger)
        {
            this._globalData = data;
            _acquisitionController = acquisitionController;
            _logger = logger.GetLogger();

            // The subscription handle that Subscribe returns is not stored, so the handlers stay
            // attached until the stream completes or errors. Completion only writes a console
            // line.
            subject.Events.Subscribe(OnGhCardEvent,
                OnGhCardError,
                () => System.Console.WriteLine(NoMoreEventsMessage));
        }

        private async void OnGhCardEvent(GhCardEventArgsBase args)
        {
            // Tests bit 0 of Options. A value such as 2 returns at once, while 1 or 3 continue.
            if (((int)_globalData.Options & 1) != 1)
                return;

            if (args is GhCardFailureEventArgs failure &&
                !string.IsNullOrWhiteSpace(failure.Status.MsErrorId))
            {
                try
                {
                    // ContinueWith returns a task that faults if RaiseUserError throws, so
                    // awaiting it sends that exception to the catch below. In this async void
                    // handler, an exception that escaped would not reach the subscriber.
                    await Task
                        .Delay(1000)
                        .ContinueWith(_ => _acquisitionController.RaiseUserError());
                }
                catch (System.Exception ex)
                {
                    _logger.LogError(ex, "Simulation error");
                }
            }
        }

        private void OnGhCardError(System.Exception ex)
        {
            _logger.LogError(ex, "Simulation: card error");
        }
    }
}
