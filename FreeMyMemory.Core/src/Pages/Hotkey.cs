/*
 * Holds one global hotkey and writes it out as text, always with the modifiers in a fixed order
 * before the key.
 */
using System.Collections.Generic;

namespace FreeMyMemory.Core.Pages;

/// <summary>
/// A single global hotkey assignment.
/// </summary>
/// <remarks>
/// The text form keeps the modifiers in a fixed order — <c>Ctrl+Alt+Shift+Win+</c> — followed by
/// the key name.
/// </remarks>
public sealed record Hotkey(HotkeyModifiers Modifiers, string Key, int VirtualKey)
{
  /// <summary>
  /// Example: Shift and Ctrl with key "F5" give "Ctrl+Shift+F5" whatever order the flags were set
  /// in; with no modifiers the text is the key alone.
  /// </summary>
  public override string ToString()
  {
    var parts = new List<string>(5);
    if (Modifiers.HasFlag(HotkeyModifiers.Ctrl)) parts.Add("Ctrl");
    if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
    if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
    if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
    parts.Add(Key);
    return string.Join("+", parts);
  }
}
