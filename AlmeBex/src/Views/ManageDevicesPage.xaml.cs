/*
 * Resolves the devices view model from the app's service container, sets it as the data context,
 * and starts loading its data when the page's Loaded event fires.
 */
namespace AlmeBex.Views
{
    public sealed partial class ManageDevicesPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// The cast throws if DataContext is later replaced by an object of another type.
        /// </summary>
        private AlmeBex.ViewModels.ManageDevicesViewModel Vm => (AlmeBex.ViewModels.ManageDevicesViewModel)this.DataContext;

        public ManageDevicesPage()
        {
            this.InitializeComponent();
            this.DataContext = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<AlmeBex.ViewModels.ManageDevicesViewModel>(App.Services);
            this.Loaded += async (a, b) =>
            {
                await Vm.LoadAsync();
            };
        }
    }
}
