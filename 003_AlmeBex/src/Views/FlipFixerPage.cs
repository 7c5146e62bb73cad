namespace AlmeBex.Views
{
    public sealed partial class FlipFixerPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        private readonly global::AlmeBex.ViewModels.FlipFixerViewModel _vm;
        private readonly global::AlmeBex.Services.ScreenWakeLockScope _wakeLock;

        public FlipFixerPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Paired with OnNavigatedFrom, which undoes these steps in reverse order.
        /// </summary>
        protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            _vm.Activate();
            _wakeLock.Acquire();
            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // Released before deactivation, so the screen stays awake only while the view model is
            // active.
            _wakeLock.Dispose();
            _vm.Deactivate();
            base.OnNavigatedFrom(e);
        }
    }
}
