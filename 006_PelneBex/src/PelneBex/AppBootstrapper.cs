/*
 * Starts the application through Caliburn.Micro with ClientViewModel as the root view model, and
 * resolves services from a MEF container. Configure builds that container from one catalog per
 * assembly in AssemblySource.Instance and adds shared window manager and event aggregator
 * instances. GetInstance then looks up exports in it, so Configure must run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using Caliburn.Micro;

namespace PelneBex
{
	public sealed class AppBootstrapper : Bootstrapper<ClientViewModel>
	{
		private CompositionContainer container;

		private static Func<Assembly, AssemblyCatalog> catalogFactory;

		public AppBootstrapper() : base(true)
		{
		}

		protected override void Configure()
		{
			if (catalogFactory == null)
			{
				catalogFactory = delegate(Assembly assembly)
				{
					return new AssemblyCatalog(assembly);
				};
			}
			this.container = new CompositionContainer(new AggregateCatalog(AssemblySource.Instance.Select(catalogFactory).OfType<ComposablePartCatalog>()), new ExportProvider[0]);
			CompositionBatch compositionBatch = new CompositionBatch();
			compositionBatch.AddExportedValue<IWindowManager>(new Caliburn.Micro.WindowManager());
			compositionBatch.AddExportedValue<IEventAggregator>(new Caliburn.Micro.EventAggregator());
			// Exporting the container itself lets composed parts import it.
			compositionBatch.AddExportedValue<CompositionContainer>(this.container);
			this.container.Compose(compositionBatch);
		}

		protected override object GetInstance(Type service, string key)
		{
			// A non-empty key is used as the contract name as it stands; otherwise the name is
			// derived from the service type.
			string text = string.IsNullOrEmpty(key) ? AttributedModelServices.GetContractName(service) : key;
			IEnumerable<object> exportedValues = this.container.GetExportedValues<object>(text);
			if (exportedValues.Count<object>() <= 0)
			{
				throw new Exception(string.Format("Could not locate any instances of contract {0}.", text));
			}
			// When several exports match, the first one is returned.
			return exportedValues.First<object>();
		}
	}
}
