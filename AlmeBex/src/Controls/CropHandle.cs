namespace AlmeBex.Controls;

/// <summary>The part of the crop box a press grabbed: a corner, an edge, the whole box, or nothing.</summary>
public enum CropHandle
{
    None,
    NorthWest,
    NorthEast,
    SouthEast,
    SouthWest,
    North,
    South,
    West,
    East,
    Move,
}
