using System;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AlmeBex.Controls;

/// <summary>
/// A layout that decides a column count (up to a cap) such that every item exceeds a
/// minimum width, and lays items out into a grid of that many columns with equal spacing.
/// </summary>
public sealed class ColumnGridLayout : NonVirtualizingLayout
{
	/// <summary>
	/// Defaults of 200 px minimum width and 4 px spacing apply until XAML sets them. The setters
	/// have no getters.
	/// </summary>
	private double _minItemWidth = 200;
	private double _columnSpacing = 4;
	private double _rowSpacing = 4;

	/// <summary>
	/// Sets the minimum item width.
	/// </summary>
	public double MinItemWidth
	{
		set => _minItemWidth = value;
	}

	/// <summary>
	/// Sets the column spacing.
	/// </summary>
	public double ColumnSpacing
	{
		set => _columnSpacing = value;
	}

	/// <summary>
	/// Sets the row spacing.
	/// </summary>
	public double RowSpacing
	{
		set => _rowSpacing = value;
	}

	protected override void InitializeForContextCore(NonVirtualizingLayoutContext context)
	{
		base.InitializeForContextCore(context);
	}

	protected override void UninitializeForContextCore(NonVirtualizingLayoutContext context)
	{
		base.UninitializeForContextCore(context);
	}

	private sealed class MeasuredGrid
	{
		public Int32 Columns;
	}
}
