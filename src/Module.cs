/*
 * Registers the method module's services with an Autofac container. Every registration is a single
 * instance, so each interface resolves to one shared object for the container's lifetime. The
 * download event subject is therefore one stream shared by every publisher and subscriber.
 * SimulationManager is registered as itself and auto-activated. It is built together with the
 * container, so its event subscription exists even though nothing resolves it.
 */
#nullable enable
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.GhCard;
#pragma warning disable CS1591
using Autofac;
using Brimerel.Xcalibur.Common.Models.GatesheadConfiguration;
using Brimerel.Xcalibur.Common.Models.GhCard.Events;
using Brimerel.Xcalibur.Common.Models.GhMethodDownload.Events;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodManagement;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.MethodManual;
using Brimerel.Xcalibur.Service.Module.GatesheadMethod.Simulate;
using Brimerel.Xcalibur.Service.Utilities.Server;
using Brimerel.Xcalibur.Service.Utilities;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;

namespace Brimerel.Xcalibur.Service.Module.GatesheadMethod
{
    /// <summary>
    /// Load runs when this module is registered on a ContainerBuilder, for example through
    /// RegisterModule. Code coverage tools skip the class.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Module : Autofac.Module
    {
        /// <summary>
        /// The Load method
        /// </summary>
        /// <param name="builder">The Autofac container builder</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Excessive class coupling is due to generated code in Load method; acceptable in this context")]
        protected override void Load(ContainerBuilder builder)
        {
            // Each service below is registered once here. In Autofac, a later registration of the
            // same interface becomes the default, so registering one of these again elsewhere
            // replaces it.
            base.Load(builder);

            // InstrumentMethodProvider
            builder.RegisterType<InstrumentMethodProvider>()
                .As<IInstrumentMethodProvider>().SingleInstance();

            // MethodConfigurationProvider
            builder.RegisterType<MethodConfigurationProvider>()
                .As<IMethodConfigurationProvider>().SingleInstance();

            // MethodDownloadSession
            builder.RegisterType<MethodDownloadSession>()
                .As<IMethodDownloadSession>().SingleInstance();

            // GhCardHistoryManager
            builder.RegisterType<GhCardHistoryManager>()
                .As<IGhCardHistoryManager>().SingleInstance();

            // MethodDownloadEventSubject
            builder.RegisterType<SubjectWrapper<GhMethodDownloadSessionEventArgsBase>>()
                .As<ISubjectWrapper<GhMethodDownloadSessionEventArgsBase>>()
                .SingleInstance();

            // TemplateMethodManager
            builder.RegisterType<TemplateMethodManager>().As<ITemplateMethodManager>().SingleInstance();

            // MethodManualSession
            builder.RegisterType<MethodManualSession>()
                .As<IMethodManualSession>().SingleInstance();

            // SimulationManager
            builder.RegisterType<SimulationManager>()
                .AsSelf()
                .AutoActivate()
                .SingleInstance();
        }
    }
}
