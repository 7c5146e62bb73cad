using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

public partial class SafeGrid : Grid
{
#if __IOS__
	/// <summary>
	/// Null views are dropped before reaching the native view hierarchy. All others pass through.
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
