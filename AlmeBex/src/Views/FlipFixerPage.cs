/*
 * Hosts the flip fixer screen, binding a view model from the app's service container as its data
 * context. Arriving may start the view model with a request, then activates it and keeps the
 * screen awake; leaving undoes both.
 */
namespace AlmeBex.Views
{
    public sealed partial class FlipFixerPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private readonly global::AlmeBex.ViewModels.FlipFixerViewModel _vm;
        private readonly global::AlmeBex.Services.ScreenWakeLockScope _wakeLock;

        public FlipFixerPage()
        {
            this.InitializeComponent();
            // Throws if the view model type is not registered with App.Services, so the page
            // cannot be built without it.
            _vm = global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<global::AlmeBex.ViewModels.FlipFixerViewModel>(App.Services);
            _wakeLock = new global::AlmeBex.Services.ScreenWakeLockScope(App.Services);
            DataContext = _vm;
        }

        /// <summary>
        /// Paired with OnNavigatedFrom, which undoes these steps in reverse order.
        /// </summary>
        protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // Any other parameter, including null, skips Start, so the view model is activated
            // with its existing state.
            if (e.Parameter is global::AlmeBex.ViewModels.FlipFixerRequest request)
                _vm.Start(request);
            _vm.Activate();
            _wakeLock.Acquire();
            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // Released before deactivation, so the screen stays awake only while the view model is
            // active.
            _wakeLock.Release();
            _vm.Deactivate();
            base.OnNavigatedFrom(e);
        }
    }
}
