using global::System;
using global::System.Linq;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Data;
using global::Microsoft.UI.Xaml.Input;
using global::Microsoft.UI.Xaml.Media;
using global::Microsoft.UI.Xaml.Media.Animation;
using global::Microsoft.UI.Xaml.Navigation;
using global::System.ComponentModel;
using global::System.Diagnostics;
using global::Uno.Disposables;
using global::Uno.UI.DataBinding;

namespace AlmeBex.Controls
{
	public sealed partial class ErrorBanner : Microsoft.UI.Xaml.Controls.UserControl
	{
		public ErrorBanner()
		{
			this.InitializeComponent();
		}
		public static readonly global::Microsoft.UI.Xaml.DependencyProperty MessageProperty =
			Microsoft.UI.Xaml.DependencyProperty.Register(nameof(Message), typeof(string), typeof(global::AlmeBex.Controls.ErrorBanner), new PropertyMetadata(default(string), OnMessageChanged));
		public static readonly global::Microsoft.UI.Xaml.DependencyProperty ActionsProperty =
			Microsoft.UI.Xaml.DependencyProperty.Register(nameof(Actions), typeof(object), typeof(global::AlmeBex.Controls.ErrorBanner), new PropertyMetadata(default(object), OnActionsChanged));
		public static readonly global::Microsoft.UI.Xaml.DependencyProperty ContextProperty =
			Microsoft.UI.Xaml.DependencyProperty.Register(nameof(Context), typeof(string), typeof(global::AlmeBex.Controls.ErrorBanner), new PropertyMetadata(default(string)));
		public static readonly global::Microsoft.UI.Xaml.DependencyProperty BringIntoViewWhenShownProperty =
			Microsoft.UI.Xaml.DependencyProperty.Register(nameof(BringIntoViewWhenShown), typeof(bool), typeof(global::AlmeBex.Controls.ErrorBanner), new PropertyMetadata(default(bool)));

		public string Message
		{
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get => (string)GetValue(MessageProperty);
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set => SetValue(MessageProperty, value);
		}
		public object Actions
		{
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get => (object)GetValue(ActionsProperty);
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set => SetValue(ActionsProperty, value);
		}
		public string Context
		{
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get => (string)GetValue(ContextProperty);
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set => SetValue(ContextProperty, value);
		}

		public bool BringIntoViewWhenShown
		{
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get => (bool)GetValue(BringIntoViewWhenShownProperty);
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set => SetValue(BringIntoViewWhenShownProperty, value);
		}


		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void OnMessageChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e) => (d as global::AlmeBex.Controls.ErrorBanner)?.OnMessageChangedPartial((string)e.NewValue, (string)e.OldValue);
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void OnActionsChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e) => (d as global::AlmeBex.Controls.ErrorBanner)?.OnActionsChangedPartial(e.NewValue, e.OldValue);
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void OnCopyClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			this.OnCopyClickPartial((global::Microsoft.UI.Xaml.Controls.Button)sender, Message);
		}
	}
}
