/*
 * Declares sixteen void callback types, each taking one instance of a single element type, from
 * text, input and status controls to media playback and the Page. No state is kept, and warnings
 * are suppressed for the file.
 */
#pragma warning disable

namespace AlmeBex
{
	internal static class OralPracticePage_a659eb031a86edb2617bda100bc03a16XamlApplyExtensions
	{
		public delegate void XamlApplyHandler0(global::Microsoft.UI.Xaml.Controls.TextBlock instance);

		public delegate void XamlApplyHandler1(global::Microsoft.UI.Xaml.Controls.InfoBar instance);

		public delegate void XamlApplyHandler2(global::AlmeBex.Controls.LazyProgressRing instance);

		public delegate void XamlApplyHandler3(global::Microsoft.UI.Xaml.Controls.ComboBox instance);

		public delegate void XamlApplyHandler4(global::Microsoft.UI.Xaml.Controls.Button instance);

		public delegate void XamlApplyHandler5(global::AlmeBex.Controls.WrapPanel instance);

		public delegate void XamlApplyHandler6(global::Microsoft.UI.Xaml.Controls.TextBox instance);

		/// <summary>
		/// SafeStackPanel, from AlmeBex.Controls, gets a delegate type separate from the StackPanel
		/// signature declared later.
		/// </summary>
		public delegate void XamlApplyHandler7(global::AlmeBex.Controls.SafeStackPanel instance);

		/// <summary>
		/// ColumnDefinition is a grid descriptor, so an instance passed here has no visual-tree
		/// members to work with.
		/// </summary>
		public delegate void XamlApplyHandler8(global::Microsoft.UI.Xaml.Controls.ColumnDefinition instance);

		public delegate void XamlApplyHandler9(global::Microsoft.UI.Xaml.Controls.SymbolIcon instance);

		public delegate void XamlApplyHandler10(global::Microsoft.UI.Xaml.Controls.Grid instance);

		public delegate void XamlApplyHandler11(global::Microsoft.UI.Xaml.Controls.StackPanel instance);

		/// <summary>
		/// MediaPlayerElement is a Control, so a method taking Control or FrameworkElement converts
		/// to this signature.
		/// </summary>
		public delegate void XamlApplyHandler12(global::Microsoft.UI.Xaml.Controls.MediaPlayerElement instance);

		public delegate void XamlApplyHandler13(global::Microsoft.UI.Xaml.Controls.ItemsControl instance);

		public delegate void XamlApplyHandler14(global::Microsoft.UI.Xaml.Controls.ScrollViewer instance);

		public delegate void XamlApplyHandler15(global::Microsoft.UI.Xaml.Controls.Page instance);
	}
}
