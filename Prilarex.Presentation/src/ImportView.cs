using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data.Services;
using Prilarex.Data.Services.Imports;


namespace Prilarex.Presentation;

/// <summary>
/// One file offered to import: where it is, when it last changed, what it is taken for and the reader that reads it.
/// </summary>
public sealed record FoundFile(
    string Path, DateTime Modified, ImportKind? Kind, RegisteredReader? Reader,
    bool SupplierBill, bool PrilarexList = false, bool AskParties = false);

/// <summary>One file of a folder, what it is, and where each part of it sits. No <see cref="SourceTable"/>s means <b><see cref="Trouble"/></b> is what went wrong.</summary>
public sealed record FileLook(FoundFile File,
    IReadOnlyList<SourceTable> Tables, int Rows, string? Trouble)
{
    /// <summary>
    /// What an export from Tally says about itself. Nothing when the file does not say.
    /// </summary>
    public TallyExport? TallyReport
    {
        // Set only when the record is built. It stays null for files that are not Tally exports,
        // and for Tally exports that carry no report about themselves.
        get;
        init;
    }
}

/// <summary>
/// One tickable row of the list of files being added: a file joined with where it sits and called.
/// </summary>
public sealed partial class ImportFileRow : ObservableObject
{
    /// <summary>The file in question.</summary>
    public required FileLook Look
    {
        // Required, along with Saved and Description, so every row is built with the file it
        // stands for. Path, Name, Folder, Software and SupplierBill are all read through it.
        get;
        init;
    }

    /// <summary>The source it would be added under.</summary>
    public required string Saved
    {
        get;
        init;
    }

    /// <summary>What was read of it.</summary>
    public required string Description
    {
        get;
        init;
    }

    /// <summary>True for a file that was added by hand rather than found by looking in the folders.</summary>
    public bool ByHand
    {
        // False unless set when the row is built, so rows found by searching the folders need not
        // mention it.
        get;
        init;
    }

    /// <summary>Full path of the file.</summary>
    public string Path => this.Look.File.Path;

    /// <summary>Just the name.</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>The folder.</summary>
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";

    /// <summary>The <b><see cref="T:Prilarex.Data.Services.Imports.OldSoftware">Old Software</see></b> that normally makes this file, or none.</summary>
    public OldSoftware? Software => this.Look.File.Reader?.Software;

    /// <summary>True for a supplier's bill.</summary>
    public bool SupplierBill => this.Look.File.SupplierBill;

    /// <summary>
    /// The toolkit generates the public Ticked property from this field, and the attribute also
    /// raises a change for Tick, so a list drawing the tick mark updates whenever the box is ticked
    /// or cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tick))]
    private bool _ticked;

    /// <summary><b><see cref="Ticked" /></b> drawn as a tick, or nothing.</summary>
    public string Tick => Ticked ? "✓" : "";
}

/// <summary>
/// A file looked at and ready to import: where it is, what it is taken for, the table read from it and what importing it would do.
/// </summary>
public sealed class CheckedTable
{
    /// <summary>Where the file is.</summary>
    public required string Path
    {
        // Required. FileName and Title are taken from this path, so it should hold the full path
        // including the file name.
        get;
        init;
    }

    /// <summary>Which accounting software it was exported from: shown, and the source Melrotro adds it under.</summary>
    public required string Source
    {
        get;
        init;
    }

    /// <summary>What Melrotro means by it.</summary>
    public ImportKind Kind
    {
        // If never set, this keeps the enum's default value. That value still picks the field list
        // in Unmatched and the kind name in Title.
        get;
        init;
    }

    /// <summary>The old software it was exported from, if any.</summary>
    public OldSoftware? Software
    {
        get;
        init;
    }

    /// <summary>The table Melrotro is to read from, if any.</summary>
    public SourceTable? Table
    {
        get;
        init;
    }

    /// <summary>What Melrotro makes of it: the rows and what each would do. Nothing, when it could not be read.</summary>
    public ImportPreview? Preview
    {
        // When this is null, ToImport is null, New, Present and NoGst are empty or zero, and
        // Errors counts only what the table reports. With no table as well, Title falls back to
        // the bare file name.
        get;
        init;
    }

    /// <summary>The column chosen for each field, if any.</summary>
    public Dictionary<string, int>? Mapping
    {
        // This is separate from the preview's own mapping. Unmatched reads only the preview's
        // mapping.
        get;
        init;
    }

    /// <summary>Why there is nothing to import, when there isn't.</summary>
    public string? Refusal
    {
        // When set, this text replaces the whole of Counts, so none of the new, skipped, error,
        // GST or opening figures are shown for the file.
        get;
        init;
    }

    /// <summary>True for a supplier's bill.</summary>
    public bool SupplierBill
    {
        // Checked before AskParties and Kind when building Title, so a supplier's bill is always
        // titled as one whatever else is set.
        get;
        init;
    }

    /// <summary>True for a list of parties where it must be asked whether they are customers or suppliers.</summary>
    public bool AskParties
    {
        // Takes precedence over the kind name in Title but not over SupplierBill.
        get;
        init;
    }

    /// <summary>True for a today's stock file, which is shown by its summary rather than by row counts.</summary>
    public bool TodaysStock => Preview?.TodaysStock ?? false;

    /// <summary>True when the file carries opening figures for the year and the import keeps them.</summary>
    public bool YearStart => this.Preview?.Openings == OpeningsAsOf.YearStart && this.ToImport is { } import && ImportCheck.HasOpenings(import);

    /// <summary>Just the file's name.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>True when there is a preview but no table behind it, so its columns are placed by hand.</summary>
    public bool ByColumns => this.Table is null && this.Preview is not null;

    /// <summary>What this is, to whoever is signing it off: what it is, who exported it, and the file.</summary>
    public string Title =>
        this.SupplierBill
        ? "A supplier's bill · " + this.FileName
        : this.AskParties
        ? "Customers or suppliers? · " + this.Source + " · " + this.FileName
        : this.Preview is null && this.Table is null
        ? this.FileName
        : ImportCheck.KindName(this.Kind) + " · " + this.Source + " · " + this.FileName;

    /// <summary>The labels of the required fields no column has been placed on.</summary>
    public IReadOnlyList<string> Unmatched => this.ByColumns
        ? ImportService.Fields[this.Kind].Where(f => f.Required && !this.Preview!.Mapping.ContainsKey(f.Key)).Select(f => f.Label).ToList()
        : [];

    /// <summary>True when there is a column to place before this file can be imported.</summary>
    public bool NeedsMapping => this.Unmatched.Count != 0;

    /// <summary>This file as it is to be imported, or nothing when Melrotro could not read it.</summary>
    public ImportPreview? ToImport => this.Preview is not null ? ImportCheck.Keep(this.Preview) : null;

    /// <summary>Rows that can be brought in.</summary>
    public int New => this.ToImport?.Rows.Count(r => r.Action is "create" or "stock") ?? 0;

    /// <summary>Rows that are already in Melrotro Prilarex.</summary>
    public int Present => this.Preview?.Rows.Count(r => r.Action is "skip") ?? 0;

    /// <summary>Rows that cannot be imported.</summary>
    public int Errors => checked((this.Preview?.Invalid ?? 0) + ImportCheck.ErrorCount(this.Table));

    /// <summary>The rows that would be imported without GST, by name.</summary>
    public IReadOnlyList<string> NoGst
    {
        get
        {
            // Preview is read once into a local so the null check and the row filter both work on
            // the same preview.
            var p = this.Preview;
            // With no preview this gives an empty list, so NoGst.Count is zero and Counts shows
            // "No GST %: 0" for masters rather than failing.
            return p is null
                ? (IReadOnlyList<string>)Array.Empty<string>()
                : [.. p.Rows.Where(r => ImportCheck.NoGst(p.Kind, r)).Select(ImportCheck.RowName)];
        }
    }

    /// <summary>Why each row could not be imported, for the transcript.</summary>
    public IReadOnlyList<string> ErrorLines => ImportCheck.ErrorLines(this);

    /// <summary>The notes this file left.</summary>
    public IReadOnlyList<string> Notes => ImportCheck.NoteLines(this);

    /// <summary>The names that were merged into one.</summary>
    public IReadOnlyList<string> MergedLines => ImportCheck.MergedLines(this);

    /// <summary>The one line that says what importing this file would do, or why it will not be imported.</summary>
    public string Counts => this.Refusal
        ?? (this.TodaysStock ? this.Preview!.Summary + (this.Preview.AlreadyImported ? " · This exact file was imported before: importing it again changes nothing." : "")
        : $"New: {this.New} · Already in Melrotro Prilarex (skipped): {this.Present} · Errors: {this.Errors}"
            + (this.Kind == ImportKind.Items ? $" · No GST %: {this.NoGst.Count}" : "") + ImportCheck.MergedCount(this)
            + (this.Preview is { AlreadyImported: true } ? " · This exact file was imported before: importing it again changes nothing." : "")
            + (this.NeedsMapping ? " · F6: say which column is which." : "")
            + (this.YearStart ? $" · {ImportCheck.YearStartWords(this.Kind)}" + (this.Preview!.CurrentFiguresFrom is { Length: > 0 } from ? " " + from : "") : ""));
}

/// <summary>
/// One total as it is kept, beside what a file says it is. <b><see cref="Old" /></b> is nothing when the file does not say; <b><see cref="ShownOnly" /></b> when what the file says is only shown and not compared.
/// </summary>
public sealed record TotalLine(string Key, string Label, decimal Prilarex, decimal? Old)
{
    /// <summary>True when the file's figure is only shown, not compared.</summary>
    public bool ShownOnly
    {
        // When true, Difference is null, so Differs is false. PrilarexText reads "nothing posted" and
        // DifferenceText reads "shown only". OldText then shows the file's figure with a Dr or Cr
        // mark: for example -1500 reads as ₹ with Inv.Inr of 1500, then "Dr", and 1500 reads the
        // same with "Cr".
        get;
        init;
    }

    /// <summary>What the figure is, in words.</summary>
    public string Words
    {
        // Defaults to an empty string rather than null, so it can be shown without a null check.
        get;
        init;
    } = "";

    /// <summary><b><see cref="Prilarex" /></b> less <b><see cref="Old" /></b>, or nothing when the file says nothing of it, or when it is only shown.</summary>
    public decimal? Difference => this.ShownOnly || this.Old is not { } old ? null : this.Prilarex - old;

    /// <summary>True when the file says something, and not the same thing.</summary>
    public bool Differs => this.Difference is { } d && d != 0;

    /// <inheritdoc cref="Prilarex" />
    public string PrilarexText => this.ShownOnly ? "nothing posted" : "₹" + Inv.Inr(this.Prilarex);

    /// <inheritdoc cref="Old" />
    public string OldText => this.Old is { } o ? this.ShownOnly ? "₹" + Inv.Inr(Math.Abs(o)) + " " + (o < 0 ? "Dr" : "Cr") : "₹" + Inv.Inr(o) : "not in the file";

    /// <inheritdoc cref="Difference"/>
    public string DifferenceText => this.ShownOnly ? "shown only" : this.Difference is not { } d ? "" : d == 0 ? "Matches" : (d > 0 ? "+" : "-") + "₹" + Inv.Inr(Math.Abs(d));
}
