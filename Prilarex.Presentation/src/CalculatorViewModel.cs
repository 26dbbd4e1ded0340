using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilarex.Presentation;

/// <summary>
/// The small calculator the cashier can call up at any moment. Two lines on
/// screen: the running sum (or bare) above the number being keyed in.
/// It never touches the bill; <see cref="ReturnValue"/> brings the number back
/// to the amount box that was asking.
/// Rules: operations run strictly left to right; <c>%</c> after a sum or
/// difference means "that much per cent of the first number"; an overflow or a
/// division by zero and the display says <c>Error</c>, which the clear keys or a
/// fresh number end. The memory survives all of it.
/// </summary>
public sealed partial class CalculatorViewModel : ObservableObject
{
    public const string Caption = "Calculator";

    /// <summary>Digits the display will hold.</summary>
    public const int MaxDigits = 15;

    /// <summary>What the cashier reads: a number, or <c>Error</c>.</summary>
    [ObservableProperty] private string _display = "0";

    /// <summary>The line above the display: the sum so far and its sign.</summary>
    [ObservableProperty] private string _line = "";

    /// <summary>The small notes under the buttons — the failures speak here.</summary>
    [ObservableProperty] private string _status = "";

    /// <summary>The memory cell. Survives <c>C</c> and <c>ON</c>, as the pocket one does.</summary>
    [ObservableProperty] private decimal _memory;
    /// <summary>
    /// Set only by Fail and cleared only by AllClear; while true, Value is null and Press lets
    /// nothing through but a digit, a point or a clear key.
    /// </summary>
    public bool Error { get; private set; }
    /// <summary>
    /// True when the next digit replaces the display instead of extending it: after an operator, a
    /// total, a clear or a memory key.
    /// </summary>
    private bool _fresh = true;
    /// <summary>
    /// The left-hand number of the pending sum; null when no sum is pending, so a fresh operator
    /// takes the display as its start.
    /// </summary>
    private decimal? _acc;
    /// <summary>
    /// '\0' means no operation is pending; otherwise always one of + - * /, since Press folds the
    /// display signs into these four.
    /// </summary>
    private char _op;
    /// <summary>
    /// True once a second number has been keyed or recalled, so "5 + + " only swaps the sign and
    /// does not add 5 to itself.
    /// </summary>
    private bool _entered;

    private const string TooLarge = "The number is too large for the calculator.";

    /// <summary>The number on the display, or nothing once it reads <c>Error</c>.</summary>
    public decimal? Value => Error || !decimal.TryParse(Display, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? null : d;

    /// <summary>The <c>M</c> beside the display, whenever a memory is held.</summary>
    public string MemoryMark => Memory != 0 ? "M" : "";

    partial void OnMemoryChanged(decimal value) => OnPropertyChanged(nameof(MemoryMark));

    public CalculatorViewModel() { }

    // ── the keyboard; one path for real keys and for the buttons on screen ──

    /// <summary>
    /// One keystroke — digits go in, <c>+ − * /</c> and <c>× x ÷ −</c> reach the
    /// sum, <c>.</c> the point, <c>%</c> the per cent, <c>=</c> the total,
    /// <c>C</c> the clear. Other keys pass dumb; in Error a clear key only
    /// clears, and a fresh number starts afresh.
    /// </summary>
    public void Press(char c)
    {
        // A digit or point falls through after AllClear so it becomes the first key of the new
        // number; every other key is swallowed.
        if (Error)
        {
            // In Error a fresh number starts afresh; the clear keys only clear.
            if (c is >= '0' and <= '9' or '.') AllClear();
            else
            {
                if (c is 'C' or 'c') AllClear();
                return;
            }
        }

        if (c is >= '0' and <= '9') { Digit(c); return; }
        // Then the sums: × x ÷ − are read as the + * / - the keypad carries.
        switch (c)
        {
            case '+': Operator(c); return;
            case '-':
            case '−': Operator('-'); return;
            case '*':
            case '×':
            case 'x':
            case 'X': Operator('*'); return;
            case '/':
            case '÷': Operator('/'); return;
            case '=': Total(); return;
            case '%': Percent(); return;
            case '.':
                // The point also counts as entry, so "0." after an operator is taken as the second
                // number.
                if (_fresh) { Display = "0."; _fresh = false; _entered = true; }
                else if (!Display.Contains('.')) Display += ".";
                return;
            case 'C':
            case 'c': Clear(); return;
        }
    }

    /// <summary>One on-screen key by its face, for clicks and the key strip.</summary>
    public void Button(string caption)
    {
        switch (caption)
        {
            case "MC": MemoryClear(); return;
            case "MR": MemoryRecall(); return;
            case "M+": MemoryAdd(); return;
            case "M−": MemorySubtract(); return;
            case "ON": AllClear(); return;
            case "C": Clear(); return;
            case { Length: 1 }: Press(caption[0]); return;
        }
    }

    /// <summary>Appends a digit, or starts the number afresh after a total/operator.</summary>
    private void Digit(char c)
    {
        // A fresh entry starts afresh; "0" is always replaced.
        if (_fresh || Display == "0") { Display = c.ToString(); _fresh = false; }
        else if (Display.Count(char.IsDigit) < MaxDigits) Display += c;
        _entered = true;
        Status = "";
    }

    /// <summary>The face an operator is read as — the calculator's own signs.</summary>
    private static string Sign(char op) => op switch { '*' => "×", '/' => "÷", '-' => "−", _ => op.ToString() };

    /// <summary>A number as the calculator shows it — up to six decimals, no trailing zeros.</summary>
    private static string Fmt(decimal d) => d.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// <c>+ − × ÷</c>. A fresh operator sign before anything is typed just
    /// changes it; otherwise the sum so far is set down first.
    /// </summary>
    private void Operator(char op)
    {
        // A blank or Error display counts as nought, so an operator pressed after ON starts the
        // sum at 0.
        decimal shown = Value ?? 0;
        if (_op != 0 && _acc is decimal acc)
        {
            // Without a typed second number the pending sum is left alone and only its sign
            // changes below.
            if (_entered)
                if (Apply(acc, _op, shown, out var s)) { _acc = s; Show(s); }
                else return;
        }
        else if (_op == 0 || _acc is null)
            _acc = shown;
        _op = op;
        _fresh = true;
        _entered = false;
        // Safe to unwrap: every path above has either set _acc or returned before reaching here.
        Line = Fmt(_acc!.Value) + " " + Sign(op);
    }

    /// <summary>
    /// <c>=</c>: a pending operation is finished; on its own <c>=</c> only
    /// restarts entry.
    /// </summary>
    private void Total()
    {
        decimal l, r;
        // A lone = keeps the display and only makes the next digit start a new number.
        if (_op != 0 && _acc is decimal acc) l = acc; else { _fresh = true; return; }
        r = Value ?? 0;
        if (!Apply(l, _op, r, out var s)) return;
        Line = $"{Fmt(l)} {Sign(_op)} {Fmt(r)} =";
        Done(s);
    }

    /// <summary>
    /// <c>%</c>. After a sum or difference it adds or takes off per cent
    /// (<c>200 + 5 %</c> is <c>210</c>), after <c>×</c> takes per cent of the
    /// first number, after <c>÷</c> divides by that per cent; on its own it
    /// only divides by a hundred.
    /// </summary>
    private void Percent()
    {
        decimal pct = Value ?? 0;
        try
        {
            if (_acc is decimal acc && _op != 0)
            {
                // Worked numbers: 200 + 5 % is 210, 200 − 5 % is 190, 200 × 5 % is 10, 200 ÷ 5 %
                // is 4000.
                decimal cut = _op switch
                {
                    '+' => acc + acc * pct / 100,
                    '-' => acc - acc * pct / 100,
                    '*' => acc * pct / 100,
                    _ => pct == 0 ? throw new DivideByZeroException() : acc / pct * 100,
                };
                Line = $"{Fmt(acc)} {Sign(_op)} {Fmt(pct)} % =";
                Done(cut);
            }
            else { Line = Fmt(pct) + " % ="; Done(pct / 100); }
        }
        catch (DivideByZeroException) { Fail("Cannot divide by zero."); }
        catch (OverflowException) { Fail(TooLarge); }
    }

    private bool Apply(decimal a, char op, decimal b, out decimal r)
    {
        try
        {
            r = op switch
            {
                '+' => a + b,
                '-' => a - b,
                '*' => a * b,
                '/' => b == 0 ? throw new DivideByZeroException() : a / b,
                _ => b,
            };
            return true;
        }
        catch (DivideByZeroException) { Fail("Cannot divide by zero."); }
        catch (OverflowException) { Fail(TooLarge); }
        // r must be set before returning false; callers return at once and never read it.
        r = 0; return false;
    }

    /// <summary>A result on the display; a finished one also ends the pending sum.</summary>
    private void Show(decimal r) { Display = Fmt(decimal.Round(r, 6)); Status = ""; }
    private void Done(decimal r) { Show(r); _acc = null; _op = '\0'; _fresh = true; _entered = true; }
    /// <summary>
    /// Error drops the pending sum but leaves Memory untouched.
    /// </summary>
    private void Fail(string words) { Error = true; Display = "Error"; Status = words; Line = ""; _acc = null; _op = '\0'; _fresh = true; _entered = false; }

    /// <summary><c>C</c> — the current entry (or the <c>Error</c>) cleared.</summary>
    public void Clear()
    {
        // C on an Error clears everything; otherwise only the current entry goes and the pending
        // sum stays.
        if (Error) { AllClear(); return; }
        Display = "0"; _fresh = true; _entered = false; Status = "";
    }

    /// <summary><c>ON</c> — starts the calculator afresh; memory is spared.</summary>
    public void AllClear()
    {
        Error = false; Display = "0"; Line = ""; Status = ""; _acc = null; _op = '\0'; _fresh = true; _entered = false;
    }

    /// <summary>Backspace: drops the last character of the entry being typed.</summary>
    public void Back()
    {
        if (Error) { AllClear(); return; }
        // A result or recalled number cannot be backspaced; only digits being typed can.
        if (_fresh) return;
        Display = Display.Length > 1 ? Display[..^1] : "0";
        // Taking the digit off "-5" would leave a bare "-", which would not parse, so it becomes
        // 0.
        if (Display is "" or "-") Display = "0";
    }

    // ── memory: M+ and M− leave the new entry fresh ──

    /// <summary><c>MC</c> — the memory cleared.</summary>
    public void MemoryClear() => Memory = 0;

    /// <summary>
    /// <c>MR</c>, which also lifts an Error: the memory goes to the
    /// display as the start of a fresh entry.
    /// </summary>
    public void MemoryRecall()
    {
        if (Error) AllClear();
        Display = Fmt(Memory);
        // Counts as entered so that "5 + MR =" uses the recalled number as the second operand.
        _fresh = true; _entered = true;
    }

    /// <summary><c>M+</c>: the memory takes the displayed number.</summary>
    public void MemoryAdd()
    {
        if (Value is decimal v)
            Memory = Checked(() => Memory + v);
        _fresh = true;
    }

    /// <summary><c>M−</c>: the memory takes the displayed number away.</summary>
    public void MemorySubtract()
    {
        if (Value is decimal v)
            Memory = Checked(() => Memory - v);
        _fresh = true;
    }

    /// <summary>A memory move that overflows keeps the old cell and says so
    /// in the status line; the calculator goes on.</summary>
    private decimal Checked(Func<decimal> f)
    {
        try { return f(); }
        catch (OverflowException) { Status = TooLarge; return Memory; }
    }

    /// <summary>
    /// The number sent back to the field that asked: a pending operation with
    /// a typed second number is finished first, and nothing comes back for an Error.
    /// </summary>
    public string? ReturnValue()
    {
        // A sum whose second number was never typed is not finished; the display is sent back as
        // it stands.
        if (_op != 0 && _entered) Total();
        // Null for Error, and whatever is sent back uses Fmt's invariant form, so it always has a
        // point and never a comma.
        return Value is decimal d ? Fmt(d) : null;
    }

    /// <summary>The rows of the calculator keypad, left to right.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<string>> Buttons =
    [
        ["MC", "1", "2", "3", "x"],
        ["MR", "4", "5", "6", "−"],
        ["M+", "7", "8", "9", "+"],
        ["M−", "0", "/", "%", "."],
        ["ON", "C", "", "", "="],
    ];

    public static readonly IReadOnlyList<KeyHint> Hints =
    [
        new("F12", "Position"), new("Tab", "Return value"), new("Esc", "Close"),
    ];
}
