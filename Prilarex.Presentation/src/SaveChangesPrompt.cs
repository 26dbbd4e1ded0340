using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Prilarex.Presentation;

#if false // A repeat: the same SaveAnswer stands in Models.cs.
/// <summary>Where the cursor rests in the dialog.</summary>
public enum SaveAnswer { No, Yes, Quit }
#endif

public sealed partial class SaveChangesPrompt :ObservableObject
{
  public const string Question = "Save the changes?";
  public static IReadOnlyList<SaveAnswer> Answers { get; } = new[] { SaveAnswer.No, SaveAnswer.Yes, SaveAnswer.Quit };

  /// <summary>
  /// Any answer not listed, including No, reads as staying put, so a new enum member would show the
  /// No label until it gets its own case.
  /// </summary>
  public static string Label(SaveAnswer a) => a switch {
    SaveAnswer.Yes  => "Yes, save",
    SaveAnswer.Quit => "Quit, don't save",
    _               => "No, stay here"
  };
  [ObservableProperty]
  private SaveAnswer _choice;

  /// <summary>
  /// An answer the dialog gives, or NULL to stay open and let it be.
  /// Even in that case the choice may be moved so the host can repaint.
  /// </summary>
  public SaveAnswer? Answer(KeyInput k)
  {
    switch (k.Key)
    {
      // Escape means No, which keeps the dialog's work rather than discarding it.
      case K.Esc:
        return SaveAnswer.No;
      case K.Enter:
      case K.Space:
        return Choice;
      case K.Up:
      case K.Left:
        Move(-1);
        return null;
      case K.Down:
      case K.Right:
        Move(1);
        return null;
      case K.Tab:
        Move(k.Shift ? -1 : 1);
        return null;
      // Letters with Ctrl or Alt held fall through to the default and leave the dialog open.
      case K.Char when !k.Ctrl && !k.Alt:
        // Y and N answer in one keystroke. Q quits without saving.
        return char.ToUpperInvariant(k.Ch) switch {
          'N' => SaveAnswer.No,
          'Y' => SaveAnswer.Yes,
          'Q' => SaveAnswer.Quit,
          ' ' => Choice,
          _ => null
        };
      default:
        return null;
    }
  }

  /// <summary>
  /// Adding Count before the modulo keeps the index non-negative: from No (0), moving -1 gives (0 -
  /// 1 + 3) % 3 = 2, which is Quit. This relies on the enum values matching their positions in
  /// Answers.
  /// </summary>
  private void Move(int by) =>
    Choice = (SaveAnswer)(((int)Choice + by + Answers.Count) % Answers.Count);
}
