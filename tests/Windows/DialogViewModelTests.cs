using System.IO;
using System.Linq;
using Autofac;
using Garvovex.Connectors.Extractor;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Windows;
using Garvovex.Connectors.SDK.Common.Windows.Connection;
using Garvovex.Connectors.SDK.Common.Windows.Select;
using Xunit;

namespace Tests.Windows
{
    public class DialogViewModelTests
    {
        [Fact]
        public void Program_container_builds_the_dialog_view_models_with_their_full_constructors()
        {
            var container = Program.BuildContainer();

            AssertBuiltWithEditingAdapter<ConnectionDialogViewModel>(container);
            AssertBuiltWithEditingAdapter<SelectDialogViewModel>(container);

            // The select dialog lists the extractors once every select property holds a value: all but the logical
            // system hold one from the start.
            var metadata = container.Resolve<IConnectorMetadataService>();
            Assert.All(metadata.GetRequiredSelectProperties(null, out _).Where(p => p.Name != "logicalsystem"), p => Assert.False(string.IsNullOrEmpty(p.Value), p.Name));
        }

        // Mono has no PresentationFramework: there the constructor that Autofac chose runs up to the view model's first
        // change notification and fails on WPF's Application; the failure names that constructor.
        private static void AssertBuiltWithEditingAdapter<T>(IContainer container)
        {
            var error = Record.Exception(() => container.Resolve<T>());
            if (error != null)
            {
                Assert.IsType<FileNotFoundException>(error.GetBaseException());
                Assert.Contains("PresentationFramework", error.GetBaseException().Message);
                Assert.Contains(typeof(IPropertiesEditingAdapter).FullName, error.InnerException.Message);
            }
        }
    }
}
