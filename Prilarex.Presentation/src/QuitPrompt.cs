using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilarex.Presentation;

/// <summary>
/// The yes/no question that Esc on the start screen asks before the app closes.
/// </summary>
public sealed partial class QuitPrompt : ObservableObject
{
    public const string Question = "Close Melrotro Prilarex?";
    public const string No = "No";
    public const string Yes = "Yes";

    [ObservableProperty] private bool _yesFocused;

    /// <summary>
    /// True for quit, false for stay, nothing when the key means neither. Left, Right and Tab swap the focused answer. N and Y answer
    /// directly while Num Lock is on.
    /// </summary>
    public bool? Press(KeyInput k)
    {
        // Ctrl or Alt with any key is left for other shortcuts, so Ctrl+Y never quits by accident.
        if (k.Ctrl || k.Alt)
        {
            return null;
        }
        switch (k.Key)
        {
            case K.Esc: return false;
            // Enter answers whichever button has focus; No has it until an arrow or Tab moves it.
            case K.Enter or K.Space: return YesFocused;
            case K.Tab or K.Left or K.Right: YesFocused = !YesFocused; return null;
            // With Num Lock off the letter keys are not read as answers.
            case K.Char when !k.NumLockOff && char.ToUpperInvariant(k.Ch) == 'N': return false;
            case K.Char when !k.NumLockOff && char.ToUpperInvariant(k.Ch) == 'Y': return true;
        }
        return null;
    }
}
