/*
 * The header of a Home section: a toggle button whose checked state shows whether the section is
 * open. Its look, glyph, text and command come from the markup (Views/HomeView.xaml); the type of
 * its own lets HomeView find a section's header in the visual tree to hand focus to it.
 */
using System.Windows.Controls.Primitives;

namespace FreeMyMemory.Controls;

/// <summary>A Home section's header button; checked while the section is open.</summary>
public sealed class SectionHeaderButton : ToggleButton
{
}
