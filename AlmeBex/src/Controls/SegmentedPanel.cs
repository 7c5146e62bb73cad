using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace AlmeBex.Controls;

public partial class SegmentedPanel : Panel
{
	private const double Hairline = 1.0;

	private int _columns;
	private double _cellWidth;
	private double _cellHeight;

#if __IOS__
	/// <summary>
	/// Null views are ignored. Others reach the base hierarchy unchanged.
	/// </summary>
	public override void AddSubview(UIKit.UIView view)
	{
		if (view is null)
		{
			return;
		}

		base.AddSubview(view);
	}

	/// <summary>
	/// Same null guard for inserts. atIndex is passed through as given.
	/// </summary>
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
