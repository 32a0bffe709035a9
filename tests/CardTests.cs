/*
 * Checks how the module reacts to card events raised through the shared event subject. The first
 * test sends repeated insertions and then builds a second container to show that the inserted-card
 * history outlasts the container that recorded it. The second test swaps in a recording
 * acquisition controller to observe a delayed user error.
 */
using System.Linq;
using System.Threading;
using Autofac;
using Brimerel.Xcalibur.Common.Models.GhCard.Events;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.GhCard;
using Brimerel.Xcalibur.Service.Utilities;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod.Tests
{
    public class CardTests : ModuleTestBase
    {
        [Fact]
        public void History_KeepsEachDistinctInsertedCard_AndAfterARestartReadsItBack()
        {
            var history = Resolve<IGhCardHistoryManager>();
            var cards = Resolve<ISubjectWrapper<GhCardEventArgsBase>>();

            cards.RaiseEvent(new GhCardInsertedEventArgs("card-1"));
            cards.RaiseEvent(new GhCardInsertedEventArgs("card-1"));
            // Raising the same id twice must leave one entry, so the history ignores repeated
            // insertions of a card it already holds.
            Assert.Single(history.GetCardInsertedHistory());
            cards.RaiseEvent(new GhCardInsertedEventArgs("card-2"));

            // A new container stands in for a restart, so the history must be read back from
            // storage and not from the first container's memory; the order of the models must
            // follow the order of insertion.
            using var restarted = BuildContainer();
            var models = restarted.Resolve<IGhCardHistoryManager>().GetCardInsertedHistory().Select(card => card.Model);
            Assert.Equal(new[] { "C18-150", "C18-250" }, models);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void ACardFailureWithAnMsErrorId_RaisesAUserErrorASecondLater_OnlyInSimulation(int options, bool raised)
        {
            HostData.Options = options;
            var controller = new RecordingAcquisitionController();
            // Registering the recorder as the acquisition controller of this container makes the
            // module's call land in the recorder, where the test can observe it.
            using var container = BuildContainer(builder => builder.RegisterInstance(controller).As<IAcquisitionController>());

            container.Resolve<ISubjectWrapper<GhCardEventArgsBase>>().RaiseEvent(new GhCardFailureEventArgs("card-1", new GhCardStatus { MsErrorId = "E42" }));

            // The error must not be set right after the event, so the module raises it later and
            // not on the raising thread.
            Assert.False(controller.Raised.IsSet);
            // This waits up to three seconds; in the case that expects no error the test always
            // spends the full three seconds.
            Assert.Equal(raised, controller.Raised.Wait(3000));
        }

        private sealed class RecordingAcquisitionController : IAcquisitionController
        {
            /// <summary>
            /// A reset event lets the test thread block until RaiseUserError is called, which can
            /// happen on another thread.
            /// </summary>
            public ManualResetEventSlim Raised { get; } = new ManualResetEventSlim();

            public void RaiseUserError()
            {
                Raised.Set();
            }
        }
    }
}
