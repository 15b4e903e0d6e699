/*
 * The view-model side of HoverHold: a list that can keep its row order still while the pointer
 * rests on it, so a row does not jump away just before it is clicked.
 */
namespace FreeMyMemory.ViewModels;

/// <summary>A list whose row positions can be held while the pointer is over it.</summary>
public interface IHoverHold
{
    /// <summary>True while the pointer is over the list: new data still updates the rows, but their order stays put.</summary>
    bool HoldPositions { set; }
}
