using System;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

public partial class SafeStackPanel : StackPanel
{
#if __IOS__
	/// <summary>
	/// Null views are dropped here. Any other view goes to the base unchanged.
	/// </summary>
	public override void AddSubview(UIKit.UIView view)
	{
		if (view is null)
		{
			return;
		}

		base.AddSubview(view);
	}

	public override void InsertSubview(UIKit.UIView view, nint atIndex)
	{
		if (view is null)
		{
			return;
		}

		base.InsertSubview(view, atIndex);
	}
#endif
}
