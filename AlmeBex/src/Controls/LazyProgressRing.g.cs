using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;

namespace AlmeBex.Controls
{
	public sealed partial class LazyProgressRing : Microsoft.UI.Xaml.Controls.ContentControl
	{
		public LazyProgressRing()
		{
		}
		public static readonly global::Microsoft.UI.Xaml.DependencyProperty IsActiveProperty =
			Microsoft.UI.Xaml.DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(global::AlmeBex.Controls.LazyProgressRing), new PropertyMetadata(default(bool), OnIsActiveChanged));

		private int _generation;

		public bool IsActive
		{
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get => (bool)GetValue(IsActiveProperty);
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set => SetValue(IsActiveProperty, value);
		}


		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void OnIsActiveChanged(global::Microsoft.UI.Xaml.DependencyObject d, global::Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e) => (d as global::AlmeBex.Controls.LazyProgressRing)?.OnIsActiveChangedPartial(e.NewValue, e.OldValue);

		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void BuildRing(int generation)
		{
			_ = this.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
			{
				if (generation != _generation)
				{
					return;
				}
				this.SetValue(Microsoft.UI.Xaml.Controls.Grid.WidthProperty, ((global::System.Double)global::System.Convert.ChangeType(
					(this.Resources["ProgrammaticSpinnerSize"])
					, typeof(global::System.Double))));
				this.SetValue(Microsoft.UI.Xaml.Controls.Grid.HeightProperty, ((global::System.Double)global::System.Convert.ChangeType(
					(this.Resources["ProgrammaticSpinnerSize"])
					, typeof(global::System.Double))));
				this.Content = new ProgressRing { IsActive = true };
			});
		}
	}
}
