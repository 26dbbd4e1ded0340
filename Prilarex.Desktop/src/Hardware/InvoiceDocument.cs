/*
 * Lays an invoice out as a printable WPF flow document of stacked ruled tables and paginates it
 * for sheet printing. Build stacks the title, the parties, the item table, the tax and totals
 * summary, the terms with optional QR and signature, and a footer, all sized from one set of page
 * metrics. Paginate lays the document out once; if it runs past one page, it rebuilds it with a
 * taller top padding and wraps the paginator in HeadedPages. HeadedPages paints a page number on
 * every page and a running head after the first, plus a copy of the item headings on pages that
 * open inside the item table. ItemColumns, ItemWidths and Widen size the columns by measuring
 * text, and the painted headings reuse that sizing and the cell padding so they line up with the
 * real table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DataText = Prilarex.Data.Services.InvoiceText;
using Invoice = Prilarex.Data.Services.InvoiceModel;
using Row = Prilarex.Data.Services.InvoiceRow;
using Box = Prilarex.Data.Services.InvoiceBox;
using Fact = Prilarex.Data.Services.InvoiceFact;
using Totals = Prilarex.Data.Services.InvoiceTotal;
using Hsns = Prilarex.Data.Services.HsnRow;
using static Prilarex.Data.Services.InvoiceText;

namespace Prilarex.Desktop.Hardware;

/// <summary>Lays an <see cref="Invoice"/> out as a paged flow document for
/// sheet printing.</summary>
public static class InvoiceDocument
{
    // Ruling weight of every border.
    private const double Line = 0.75;

    /// <summary>
    /// Every millimetre length goes through the receipt printer's Mm helper, so sheet and receipt
    /// layouts share one conversion.
    /// </summary>
    private static double Mm(double mm) => WindowsReceiptPrinter.Mm(mm);

    /// <summary>
    /// The A5 GST layout is a landscape A5 sheet of 210 by 148 mm; any other layout string falls
    /// back to portrait A4 at 210 by 297 mm.
    /// </summary>
    public static Size PageSize(string layout) =>
        layout == "A5 GST" ? new Size(Mm(210), Mm(148)) : new Size(Mm(210), Mm(297));

    /// <summary>The band at the top of a page that carries the running head and
    /// the page number.</summary>
    public static Rect HeadBand(string layout, Size page)
    {
        // These figures must agree with Metrics and Build, because the band is drawn over pages
        // laid out with those margins: 7 mm sides and a 6 mm top for A5, and 10 mm for both
        // otherwise.
        var a5 = layout == "A5 GST";
        var margin = Mm(a5 ? 7 : 10);
        return new Rect(margin, Mm(a5 ? 6 : 10), page.Width - 2 * margin, Mm(a5 ? 4.5 : 5));
    }

    /// <summary>The running head (only past the first page) and the page numbering.</summary>
    public static (string, string) HeadFor(Invoice inv, int page, int pages) =>
        (page > 1 ? RunningHead(inv) : "", PageOf(page, pages));

    /// <summary>Where the repeated item headings sit on a continuation page.</summary>
    public static Rect HeadingStrip(Invoice inv, Size page)
    {
        // The strip starts 1 mm below the head band and spans the printable width. Its height is
        // the measured heading row, and Paginate uses its bottom as the page's top padding.
        var m = Metrics(inv, page);
        return new Rect(m.Margin, HeadBand(inv.Layout, page).Bottom + Mm(1), m.Width, Headings(inv, m).Height);
    }

    /// <summary>
    /// Only a HeadedPages paginator can report a continuation, so the plain paginator Paginate
    /// returns for a one-page invoice always yields false. The page number is zero-based, as in
    /// GetPage.
    /// </summary>
    public static bool ContinuesItems(DocumentPaginator paginator, int pageNumber) =>
        paginator is HeadedPages headed && headed.ContinuesItems(pageNumber, null);

    /// <summary>A single page is paginated as built; a longer invoice is rebuilt
    /// with room for the head band and heading strip on every page.</summary>
    public static DocumentPaginator Paginate(Invoice inv, Size page)
    {
        // First pass: lay the invoice out with the normal top margin to learn whether it fits one
        // page. If it does, no head band or repeated headings are needed and the plain paginator
        // is returned.
        var plain = Pages(Build(inv, page, false), page);
        if (plain.PageCount <= 1) return plain;
        var m = Metrics(inv, page);
        var heading = Headings(inv, m);
        // Second pass: the strip is computed as HeadingStrip computes it, and its bottom becomes
        // every page's top padding. Each page therefore leaves room for the head band and the
        // strip, even where the strip stays blank.
        var strip = new Rect(m.Margin, HeadBand(inv.Layout, page).Bottom + Mm(1), m.Width, heading.Height);
        var doc = Build(inv, page, strip.Bottom);
        // The item table is found by its tag object, not by position, so blocks added ahead of it
        // do not break the lookup. If it is not found, items is null and ContinuesItems returns
        // false.
        var items = doc.Blocks.OfType<Table>().FirstOrDefault(t => t.Tag == ItemsTag);
        return new HeadedPages(Pages(doc, page), inv, HeadBand(inv.Layout, page), items, strip, heading);
    }

    private static PageMetrics Metrics(Invoice inv, Size page)
    {
        var a5 = inv.Layout == "A5 GST";
        var margin = Mm(a5 ? 7 : 10);
        // The base font size converts points to WPF's 96-per-inch units; for example 8.5 pt × 96 /
        // 72 ≈ 11.33. Width is the page width less both side margins.
        return new PageMetrics(a5, margin, new FontFamily("Arial"), (a5 ? 7.5 : 8.5) * 96.0 / 72.0, page.Width - 2 * margin);
    }

    private static HeadingRow Headings(Invoice inv, PageMetrics m)
    {
        // The headings reuse the item table's column sizing and its possibly shrunken font size,
        // so the painted strip matches the real header row column for column.
        var cols = ItemColumns(inv, m.Font, m.Px, m.Width, m.A5);
        var widths = ItemWidths(inv, cols, m.Width);
        var face = new Typeface(m.Font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var pad = Mm(0.8);
        // Each heading wraps within its column less the 0.8 mm cell padding on both sides, with a
        // floor of 1 so a very narrow column still gets a positive wrap width.
        var texts = inv.Columns.Select((c, i) => new FormattedText(c.Header,
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, cols.Size,
            Brushes.Black, 1)
        {
            MaxTextWidth = System.Math.Max(1, widths[i] - 2 * pad),
            TextAlignment = c.Right ? TextAlignment.Right : TextAlignment.Left,
        }).ToArray();
        // The height mirrors a table header row: top rule, 0.4 mm padding, the tallest wrapped
        // heading, 0.4 mm padding and bottom rule.
        return new HeadingRow(texts, widths, Line + Mm(0.4) + texts.Max(t => t.Height) + Mm(0.4) + Line);
    }

    private static DocumentPaginator Pages(FlowDocument doc, Size page)
    {
        // ComputePageCount forces layout at the given page size, so PageCount is valid when the
        // caller reads it straight after.
        var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
        paginator.PageSize = page;
        paginator.ComputePageCount();
        return paginator;
    }

    public static FlowDocument Build(Invoice inv, Size page, bool headBand = false)
    {
        // This overload only picks the top padding, either the default margin or the bottom of the
        // heading strip; the private overload takes that value directly.
        double? top = headBand ? HeadingStrip(inv, page).Bottom : null;
        return Build(inv, page, top);
    }

    private static FlowDocument Build(Invoice inv, Size page, double? top)
    {
        var (a5, margin, font, px, width) = Metrics(inv, page);
        // The grey header shade is frozen, so the one brush can be handed to both the item table
        // and the HSN table.
        var shade = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6));
        shade.Freeze();
        // Setting ColumnWidth to the page width keeps the flow document in a single column.
        var doc = new FlowDocument
        {
            PageWidth = page.Width,
            PageHeight = page.Height,
            ColumnWidth = page.Width,
            ColumnGap = 0,
            PagePadding = new Thickness(margin, top ?? Mm(a5 ? 6 : 10), margin, Mm(a5 ? 6 : 10)),
            FontFamily = font,
            FontSize = px,
            TextAlignment = TextAlignment.Left,
            Foreground = Brushes.Black,
            Background = Brushes.White,
        };

        var title = new Paragraph { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, Mm(1)) };
        title.Inlines.Add(new Run(inv.Title) { FontSize = px * 1.5, FontWeight = FontWeights.Bold });
        // Notes, when there are any, run on the title line in smaller type, separated by bars.
        if (inv.Notes.Count > 0)
            title.Inlines.Add(new Run("     " + string.Join("   |   ", inv.Notes)) { FontSize = px * 0.9 });
        doc.Blocks.Add(title);

        // The first row of the parties table holds the supplier and the facts grid; the second
        // holds the receiver. On A5 the facts column gets the wider share so that two facts fit
        // per row.
        var parties = a5 ? Ruled(true, 1, 1.25) : Ruled(true, 1.15, 0.85);
        var head = new TableRow();
        head.Cells.Add(BoxCell(inv.Supplier, px, true, a5, new Thickness(0, 0, Line, Line)));
        head.Cells.Add(FactsCell(inv.Facts, px, a5 ? 2 : 1, new Thickness(0, 0, 0, Line)));
        var receivers = new TableRow();
        if (inv.Consignee is { } consignee)
        {
            receivers.Cells.Add(BoxCell(inv.Receiver, px, false, a5, new Thickness(0, 0, Line, 0)));
            receivers.Cells.Add(BoxCell(consignee, px, false, a5, new Thickness(0)));
        }
        else
        {
            // With no consignee, the receiver spans both columns so the row still fills the
            // two-column grid.
            var receiver = BoxCell(inv.Receiver, px, false, a5, new Thickness(0));
            receiver.ColumnSpan = 2;
            receivers.Cells.Add(receiver);
        }
        parties.RowGroups[0].Rows.Add(head);
        parties.RowGroups[0].Rows.Add(receivers);
        doc.Blocks.Add(parties);

        // Only the parties table has a top rule. This table and every one after it omit theirs and
        // sit on the previous table's bottom rule, so no divider is drawn twice.
        doc.Blocks.Add(Items(inv, font, px, width, a5, shade));

        // The tax summary and the totals split the row 1.6 to 1 by star width.
        const double taxShare = 1.6, totalShare = 1;
        var summary = Ruled(false, taxShare, totalShare);
        var sums = new TableRow();
        var taxCell = new TableCell { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, Line, 0),
            Padding = new Thickness(Mm(1)) };
        if (inv.HsnTotal is { } hsnTotal && inv.Hsn.Count > 0)
        {
            // This is the tax cell's inner width: the printable width less the two outer 0.75
            // rules, taken at 1.6 of 2.6 shares, less the 1 mm padding on both sides, the cell's
            // right rule and a further 1.5. For a width of 700 the share alone is 698.5 × 1.6 /
            // 2.6 ≈ 429.8.
            var boxWidth = (width - 1.5) * taxShare / (taxShare + totalShare) - 2 * Mm(1) - Line - 1.5;
            taxCell.Blocks.Add(Para("HSN-wise tax summary", px * 0.9, true, TextAlignment.Left, 0, Mm(0.5)));
            taxCell.Blocks.Add(HsnTable(inv, hsnTotal, font, px * 0.9, boxWidth, shade));
        }
        // The tax cell is added even when empty, so the totals always land in the right-hand
        // column.
        sums.Cells.Add(taxCell);
        sums.Cells.Add(TotalsCell(inv.Totals, px));
        summary.RowGroups[0].Rows.Add(sums);
        var words = new TableRow();
        // The amount in words spans both columns and carries its own top rule.
        words.Cells.Add(new TableCell(Para("Amount in words: " + inv.AmountInWords, px, true))
        {
            ColumnSpan = 2,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0, Line, 0, 0),
            Padding = new Thickness(Mm(1)),
        });
        summary.RowGroups[0].Rows.Add(words);
        doc.Blocks.Add(summary);

        // The QR size is passed to QrBlock. The QR column is that size plus 2 mm, and it is left
        // out entirely when there is no QR.
        var qrSize = a5 ? 52.0 : 58.0;
        var closing = new Table { CellSpacing = 0, BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(Line, 0, Line, Line), Margin = new Thickness(0) };
        var qrWidth = inv.Qr == null ? 0 : Mm(qrSize + 2);
        var signWidth = Mm(a5 ? 52 : 58);
        // The terms column takes whatever the printable width, less the two outer rules, leaves
        // after the QR and signature columns.
        closing.Columns.Add(new TableColumn { Width = new GridLength(width - 1.5 - qrWidth - signWidth) });
        if (inv.Qr != null) closing.Columns.Add(new TableColumn { Width = new GridLength(qrWidth) });
        closing.Columns.Add(new TableColumn { Width = new GridLength(signWidth) });
        closing.RowGroups.Add(new TableRowGroup());
        var ends = new TableRow();
        var terms = new TableCell { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, Line, 0),
            Padding = new Thickness(Mm(1)) };
        // The terms heading appears only when there are terms, but the Eoe line is always added, 1
        // mm below whatever precedes it.
        if (inv.Terms.Count > 0) terms.Blocks.Add(Para("Terms & Conditions", px * 0.9, true));
        foreach (var term in inv.Terms) terms.Blocks.Add(Para(term, px * 0.9));
        terms.Blocks.Add(Para(inv.Eoe, px * 0.9, true, TextAlignment.Left, Mm(1)));
        ends.Cells.Add(terms);
        if (inv.Qr is { } qr)
        {
            var code = new TableCell { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, Line, 0),
                Padding = new Thickness(Mm(1), 0, 0, 0) };
            code.Blocks.Add(WindowsReceiptPrinter.QrBlock(qr, inv.QrCaption ?? "", font, px * 0.85, qrSize));
            ends.Cells.Add(code);
        }
        var sign = new TableCell { Padding = new Thickness(Mm(1)) };
        sign.Blocks.Add(Para(inv.Signature.Title, px, true, TextAlignment.Right));
        // Each signature line sits 9 or 12 mm below the block above it, leaving blank space over
        // every line.
        foreach (var line in inv.Signature.Lines)
            sign.Blocks.Add(Para(line, px * 0.9, false, TextAlignment.Right, Mm(a5 ? 9 : 12)));
        ends.Cells.Add(sign);
        closing.RowGroups[0].Rows.Add(ends);
        doc.Blocks.Add(closing);

        // The footer paragraph is added only for non-empty footer text; the credit line below
        // appears only on invoices without a QR code.
        if (inv.Footer != "") doc.Blocks.Add(Para(inv.Footer, px, false, TextAlignment.Center, Mm(1)));
        if (inv.Qr == null) doc.Blocks.Add(Para("Billing software: Melrotro Prilarex", px * 0.8, false, TextAlignment.Center));
        return doc;
    }

    private static Table Items(Invoice inv, FontFamily font, double px, double width, bool a5, Brush shade)
    {
        // The font size from ItemColumns may be below the base size when the columns are crowded;
        // the table and every cell are given it.
        var cols = ItemColumns(inv, font, px, width, a5);
        var size = cols.Size;
        var t = new Table { CellSpacing = 0, BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(Line, 0, Line, Line), Margin = new Thickness(0), FontSize = size,
            Tag = ItemsTag };
        // Column widths are absolute values from ItemWidths, summing to the printable width less
        // the table's two side rules.
        foreach (var w in ItemWidths(inv, cols, width)) t.Columns.Add(new TableColumn { Width = new GridLength(w) });
        // Every column but the last draws a right rule; the table's own side border closes the
        // right edge.
        var last = inv.Columns.Count - 1;
        // The header row sits in its own shaded group; the data rows and the total row share an
        // unshaded group.
        var g = new TableRowGroup { Background = shade };
        var headRow = new TableRow();
        for (var i = 0; i < inv.Columns.Count; i++)
            headRow.Cells.Add(Cell(inv.Columns[i].Header, size, true, inv.Columns[i].Right,
                new Thickness(0, 0, i < last ? Line : 0, Line)));
        g.Rows.Add(headRow);
        t.RowGroups.Add(g);
        g = new TableRowGroup();
        // Each cell's text comes from DataText.Cell by the column's Key, the same lookup
        // ItemColumns measures, so the widths fit the contents.
        foreach (Row row in inv.Rows)
        {
            var tr = new TableRow();
            for (var i = 0; i < inv.Columns.Count; i++)
                tr.Cells.Add(Cell(DataText.Cell(row, inv.Columns[i].Key), size, false, inv.Columns[i].Right,
                    new Thickness(0, 0, i < last ? Line : 0, 0)));
            g.Rows.Add(tr);
        }
        var totalRow = new TableRow();
        // The total row formats inv.Total through the same keys, in bold, with a top rule.
        for (var i = 0; i < inv.Columns.Count; i++)
            totalRow.Cells.Add(Cell(DataText.Cell(inv.Total, inv.Columns[i].Key), size, true, inv.Columns[i].Right,
                new Thickness(0, Line, i < last ? Line : 0, 0)));
        g.Rows.Add(totalRow);
        t.RowGroups.Add(g);
        return t;
    }

    /// <summary>Marks the item table in a built document, so the paginator can
    /// find it again.</summary>
    private static readonly object ItemsTag = new();

    /// <summary>
    /// Shared layout figures: the A5 flag, the side margin, the font family, the base font size and
    /// the printable width.
    /// </summary>
    private sealed record PageMetrics(bool A5, double Margin, FontFamily Font, double Px, double Width);

    /// <summary>The item table's column headings, measured for drawing above a
    /// continuation page.</summary>
    private sealed record HeadingRow(FormattedText[] Texts, double[] Widths, double Height);

    /// <summary>Wraps the document's own paginator so every page carries the
    /// running head and page number, and a page that opens inside the item table
    /// also carries the table's headings.</summary>
    private sealed class HeadedPages : DocumentPaginator
    {
        /// <summary>
        /// This is the document's own paginator; every page, count and size request is delegated to
        /// it.
        /// </summary>
        private readonly DocumentPaginator pages;
        private readonly Invoice inv;
        private readonly Rect band;
        /// <summary>
        /// This is the laid-out item table, or null; it is used to test whether a page begins
        /// inside it.
        /// </summary>
        private readonly Table items;
        /// <summary>
        /// The strip is the reserved area where headings are painted, inside each page's top
        /// padding and below the head band.
        /// </summary>
        private readonly Rect strip;
        private readonly HeadingRow heading;

        public HeadedPages(DocumentPaginator pages, Invoice inv, Rect band, Table items,
            Rect strip, HeadingRow heading)
        {
            this.pages = pages;
            this.inv = inv;
            this.band = band;
            this.items = items;
            this.strip = strip;
            this.heading = heading;
        }

        /// <summary>Whether a page past the first opens inside the item table.</summary>
        public bool ContinuesItems(int pageNumber, DocumentPage page)
        {
            // Page zero, a missing item table, or a paginator that cannot report page positions
            // all yield false. DynamicDocumentPaginator supplies the text position where a page
            // starts.
            if (pageNumber < 1 || items == null || pages is not DynamicDocumentPaginator paged) return false;
            // GetPage passes the page it already fetched; the static overload passes null, so the
            // page is fetched here.
            page ??= pages.GetPage(pageNumber);
            if (page == DocumentPage.Missing) return false;
            if (paged.GetPagePosition(page) is not TextPointer opens) return false;
            // A page continues the items when its opening position is at or after the table's
            // start and strictly before its end; a page opening exactly at the end is past the
            // table.
            return items.ContentStart.CompareTo(opens) <= 0 &&
                   opens.CompareTo(items.ContentEnd) < 0;
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            // pageNumber is zero-based, while HeadFor expects one-based numbers, hence the +1
            // below.
            var page = pages.GetPage(pageNumber);
            // Missing pages and pages without a visual are returned unchanged.
            if (page == DocumentPage.Missing || page.Visual == null) return page;
            bool continues = ContinuesItems(pageNumber, page);
            var (stamp, numbering) = HeadFor(inv, pageNumber + 1, pages.PageCount);
            var total = inv.Layout == "A5 GST" ? 7.5 : 8.5;
            // Head text is bold at 90% of the base size, derived as in Metrics; for example 8.5 pt
            // gives about 11.33 × 0.9 ≈ 10.2.
            var size = total * 96.0 / 72.0 * 0.9;
            var face = new Typeface(new FontFamily("Arial"), FontStyles.Normal,
                FontWeights.Bold, FontStretches.Normal);
            FormattedText Text(string s) => new(s, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, face, size, Brushes.Black, 1);

            var drawn = new DrawingVisual();
            using (var dc = drawn.RenderOpen())
            {
                var no = Text(numbering);
                // The page number is right-aligned to the band's right edge, measured with its
                // trailing spaces.
                dc.DrawText(no, new Point(band.Right - no.WidthIncludingTrailingWhitespace, band.Top));
                if (stamp != "")
                {
                    var runningHead = Text(stamp);
                    // The running head gets the band width left after the number and a 4 mm gap.
                    // It is held to one line and cut with an ellipsis, so it never runs into the
                    // number.
                    runningHead.MaxTextWidth = System.Math.Max(1,
                        band.Width - no.WidthIncludingTrailingWhitespace - Mm(4));
                    runningHead.MaxLineCount = 1;
                    runningHead.Trimming = TextTrimming.CharacterEllipsis;
                    dc.DrawText(runningHead, new Point(band.Left, band.Top));
                }
                // Headings are painted only on pages that open inside the item table; on other
                // pages the reserved strip stays blank.
                if (continues) DrawHeadings(dc);
            }
            // A cached page belongs once: re-add its visual only while it is loose.
            if (VisualTreeHelper.GetParent(page.Visual) is ContainerVisual parent) parent.Children.Remove(page.Visual);
            // The page visual goes in first and the overlay second, so the head and the heading
            // strip paint over the page's empty top padding.
            var repeated = new ContainerVisual();
            repeated.Children.Add(page.Visual);
            repeated.Children.Add(drawn);
            // The new page keeps the original size, bleed box and content box, so the print
            // geometry is unchanged.
            return new DocumentPage(repeated, page.Size, page.BleedBox, page.ContentBox);
        }

        private void DrawHeadings(DrawingContext dc)
        {
            // This is the same grey as the item table's header group, so the painted strip looks
            // like the real header row.
            var shade = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6));
            shade.Freeze();
            var rule = new Pen(Brushes.Black, Line);
            rule.Freeze();
            // Inset half a rule so the shaded band sits inside its own ruling.
            const double half = Line * 0.5;
            // The Max calls keep a strip thinner than one rule from producing a negative rectangle
            // size.
            dc.DrawRectangle(shade, rule, new Rect(strip.Left + half, strip.Top + half,
                System.Math.Max(0, strip.Width - Line), System.Math.Max(0, strip.Height - Line)));
            // Text starts after the left rule plus the 0.8 mm cell padding, and 0.4 mm below the
            // top rule, matching Cell's padding so the painted headings line up with the table's.
            double x = strip.Left + Line;
            for (var c = 0; c < heading.Widths.Length; c++)
            {
                dc.DrawText(heading.Texts[c], new Point(x + Mm(0.8), strip.Top + Line + Mm(0.4)));
                x += heading.Widths[c];
                // After each column but the last, a divider is drawn half a rule inside the
                // column's right edge, where the cell's right rule falls in the table.
                if (c < heading.Widths.Length - 1)
                    dc.DrawLine(rule, new Point(x - half, strip.Top), new Point(x - half, strip.Bottom));
            }
        }

        /// <summary>
        /// All paging state is delegated, so the page count and size stay those of the wrapped
        /// paginator.
        /// </summary>
        public override bool IsPageCountValid => pages.IsPageCountValid;
        public override int PageCount => pages.PageCount;
        public override Size PageSize { get => pages.PageSize; set => pages.PageSize = value; }
        public override IDocumentPaginatorSource Source => pages.Source;
        public override void ComputePageCount() => pages.ComputePageCount();
    }

    /// <summary>
    /// Size is the item font size, Need holds each column's measured width (zero for Item), and
    /// MinItem is the Item column's minimum width.
    /// </summary>
    private sealed record ItemSizes(double Size, double[] Need, double MinItem);

    /// <summary>
    /// Measures every column but Item at the base size — its longest heading word
    /// or cell, plus padding — and, when those columns and the Item minimum do not
    /// fit the width, shrinks the size proportionally, down to 70% at most.
    /// </summary>
    private static ItemSizes ItemColumns(Invoice inv, FontFamily font, double px, double width, bool a5)
    {
        // Everything is measured in bold, the weight of the headings and the total row, so no bold
        // cell comes out wider than its column.
        var face = new Typeface(font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var pad = Mm(0.8);
        var all = inv.Rows.Append(inv.Total).ToList();
        // The Item column's minimum width is 28 mm on A5 and 32 mm otherwise.
        var opens = Mm(a5 ? 28 : 32);

        double[] Measure(double size)
        {
            double W(string s) => TextWidth(s, face, size);
            // For each non-Item column, the width is the larger of the widest single heading word
            // and the widest cell, plus padding on both sides and 2. Headings may wrap between
            // words, which is why only single words count. An HSN column is also at least as wide
            // as the eight-digit sample, and Item is left at zero.
            return inv.Columns.Select(c => c.Key == "Item" ? 0
                : System.Math.Max(c.Header.Split(' ').Max(s => W(s)),
                      all.Select(r => DataText.Cell(r, c.Key))
                          .Append(c.Key == "Hsn" ? LongestHsn(face, size) : "").Max(s => W(s)))
                  + 2 * pad + 2).ToArray();
        }

        var size = px;
        var need = Measure(size);
        // On overflow, the size is scaled by the width left after the Item minimum over the
        // measured sum, but never below 70% of the base. For example px 11.33, need 600, minimum
        // 121 and width 700 give 11.33 × 579 / 600 ≈ 10.93.
        if (need.Sum() + opens > width)
        {
            size = System.Math.Max(px * 0.7, size * (width - opens) / need.Sum());
            // The widths are measured again at the new size, because the padding does not scale
            // with the text; the result may still overflow, and ItemWidths deals with that.
            need = Measure(size);
        }
        return new ItemSizes(size, need, opens);
    }

    /// <summary>
    /// The widest-measuring digit repeated eight times serves as the minimum width for HSN columns.
    /// </summary>
    private static string LongestHsn(Typeface face, double size) =>
        new string("0123456789".MaxBy(d => TextWidth(d.ToString(), face, size)), 8);

    /// <summary>
    /// An empty string measures as zero without building a FormattedText.
    /// </summary>
    private static double TextWidth(string s, Typeface face, double size) =>
        s == "" ? 0 : new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, face, size, Brushes.Black, 1).WidthIncludingTrailingWhitespace;

    private static double[] ItemWidths(Invoice inv, ItemSizes cols, double width)
    {
        // The available width excludes the table's two 0.75 side rules.
        var avail = width - 1.5;
        var rest = avail - cols.Need.Sum();
        // Only half the Item minimum must fit before the other columns are shrunk.
        var least = cols.MinItem / 2;
        // When there is room, Item takes the whole remainder, possibly more than its minimum, and
        // the other columns keep their measured widths.
        if (rest >= least)
            return inv.Columns.Select((c, i) => c.Key == "Item" ? rest : cols.Need[i]).ToArray();
        // No room for an ample Item column: the HSN codes keep their width, and the
        // other columns and the Item minimum share what remains in proportion.
        var keepFixed = inv.Columns.Select((c, i) => c.Key == "Hsn" ? cols.Need[i] : 0).Sum();
        // HSN keeps its width, and the other columns plus half the Item minimum are scaled to fill
        // the rest. For example, avail 700 with needs of 680 (HSN 60) and a half minimum of 60
        // gives a share of 640 / 680 ≈ 0.941 and Item ≈ 56.5, and the widths still sum to 700.
        var share = (avail - keepFixed) / (cols.Need.Sum() - keepFixed + least);
        return inv.Columns.Select((c, i) => c.Key switch
        {
            "Hsn" => cols.Need[i],
            "Item" => least * share,
            _ => cols.Need[i] * share,
        }).ToArray();
    }

    /// <summary>The ruled HSN-wise tax summary — an inter-state invoice shows
    /// IGST instead of CGST and the state tax.</summary>
    private static Table HsnTable(Invoice inv, Hsns hsnTotal, FontFamily font, double size, double width, Brush shade) {
        // The cess columns appear only when some HSN row has a non-zero cess amount or a positive
        // cess rate.
        var withCess = inv.Hsn.Any(h => h.Cess != 0 || h.CessRate > 0);
        // Each column pairs a heading with a relative weight and a formatter. The formatter's flag
        // marks the total row, which shows Total under HSN and leaves every rate column blank.
        var heads = new List<(string Text, double Weight, Func<Hsns, bool, string> Value)> {
            ("HSN", 1.3, (h, t) => t ? "Total" : h.Hsn == "" ? "-" : h.Hsn),
            ("Taxable value", 1.7, (h, _) => M(h.Taxable)),
        };
        if (inv.InterState)
        {
            heads.Add(("IGST %", 0.8, (h, t) => t ? "" : P(h.GstRate)));
            heads.Add(("IGST", 1.5, (h, _) => M(h.Igst)));
        }
        else
        {
            // Within a state, CGST and the state tax each show half the GST rate.
            heads.Add(("CGST %", 0.8, (h, t) => t ? "" : P(h.GstRate / 2)));
            heads.Add(("CGST", 1.4, (h, _) => M(h.Cgst)));
            heads.Add((inv.StateTaxName + " %", 0.8, (h, t) => t ? "" : P(h.GstRate / 2)));
            heads.Add((inv.StateTaxName, 1.4, (h, _) => M(h.Sgst)));
        }
        if (withCess)
        {
            heads.Add(("Cess %", 0.8, (h, t) => t ? "" : P(h.CessRate)));
            heads.Add(("Cess", 1.2, (h, _) => M(h.Cess)));
        }
        heads.Add(("Total tax", 1.5, (h, _) => M(h.Tax)));

        var face = new Typeface(font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var pad = Mm(0.8);
        // Each HSN row is paired with false, and the appended total with true.
        var rows = inv.Hsn.Select(r => (r, false)).Append((hsnTotal, true)).ToList();
        // Each column's widest heading word or value; the HSN column holds at
        // least eight of the widest digit.
        var content = heads.Select((h, i) => h.Text.Split(' ').Concat(
                rows.Select(r => h.Value(r.Item1, r.Item2))).Append(
                i == 0 ? LongestHsn(face, size) : "").Max(s => TextWidth(s, face, size)))
            .ToArray();
        // The starting widths split the given width by weight, and Widen fits them to the content.
        // Need allows 2 beyond the padding, while holds, the raise threshold, allows one rule.
        var need = Widen(heads.Select(h => width * h.Weight / heads.Sum(x => x.Weight)).ToArray(),
            content.Select(t => t + 2 * pad + 2).ToArray(), content.Select(t => t + 2 * pad + Line).ToArray());

        var t = new Table { CellSpacing = 0, BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(Line), Margin = new Thickness(0), FontSize = size };
        // The widths become star shares summing to 100, so the table fills its cell with the
        // fitted proportions even if the width estimate is slightly off.
        foreach (var n in need) t.Columns.Add(new TableColumn { Width = new GridLength(100 * n / need.Sum(), GridUnitType.Star) });
        var last = heads.Count - 1;
        var g = new TableRowGroup { Background = shade };
        var headRow = new TableRow();
        for (var i = 0; i < heads.Count; i++)
            headRow.Cells.Add(Cell(heads[i].Text, size, true, i > 0, new Thickness(0, 0, i < last ? Line : 0, Line)));
        g.Rows.Add(headRow);
        t.RowGroups.Add(g);
        g = new TableRowGroup();
        foreach (var (row, total) in rows)
        {
            var tr = new TableRow();
            for (var i = 0; i < heads.Count; i++)
                tr.Cells.Add(Cell(heads[i].Value(row, total), size, total, i > 0,
                    new Thickness(0, total ? Line : 0, i < last ? Line : 0, 0)));
            g.Rows.Add(tr);
        }
        t.RowGroups.Add(g);
        return t;
    }

    /// <summary>
    /// Fits the weighted column shares to their content. Where no column is
    /// short the shares stand; otherwise short columns are raised to what they
    /// need, taken from the spare room of the others, and where that room is not
    /// enough every column but the first is scaled down from its need.
    /// </summary>
    private static double[] Widen(double[] share, double[] need, double[] holds)
    {
        // A column is raised only when its share is below holds, which is 1.25 less than need, so
        // a column short by less than that keeps its share.
        var raise = share.Select((s, i) => s < holds[i]).ToArray();
        var shortBy = share.Select((s, i) => raise[i] ? need[i] - s : 0).Sum();
        if (shortBy <= 0) return share;
        // Room is each unraised column's surplus over its own need.
        var room = share.Select((s, i) => raise[i] ? 0 : System.Math.Max(0, s - need[i])).ToArray();
        // Example: shares 40, 60, 50, needs 45, 55, 30 and holds 44, 54, 29. Only the first column
        // is raised, short by 5; room is 0, 5, 20, so the others give up 1 and 4, giving 45, 59,
        // 46, which still sum to 150.
        if (room.Sum() >= shortBy)
            return share.Select((s, i) => raise[i] ? need[i] : s - room[i] * shortBy / room.Sum()).ToArray();
        // When there is not enough room, the first column keeps its need and the others are scaled
        // so the total equals the shares' sum.
        var scale = (share.Sum() - need[0]) / (need.Sum() - need[0]);
        return need.Select((n, i) => i == 0 ? n : n * scale).ToArray();
    }

    private static TableCell TotalsCell(IReadOnlyList<Totals> totals, double px)
    {
        // Labels and amounts split 1.4 to 1; bold lines are 10% larger and carry a rule above.
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        t.Columns.Add(new TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });
        t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var g = new TableRowGroup();
        foreach (var line in totals)
        {
            var row = new TableRow();
            var border = new Thickness(0, line.Bold ? Line : 0, 0, 0);
            row.Cells.Add(Cell(line.Label, line.Bold ? px * 1.1 : px, line.Bold, false, border));
            row.Cells.Add(Cell(line.Amount, line.Bold ? px * 1.1 : px, line.Bold, true, border));
            g.Rows.Add(row);
        }
        t.RowGroups.Add(g);
        return new TableCell(t) { Padding = new Thickness(Mm(1)) };
    }

    private static TableCell BoxCell(Box box, double px, bool supplier, bool runOn, Thickness border)
    {
        var c = new TableCell { BorderBrush = Brushes.Black, BorderThickness = border,
            Padding = new Thickness(Mm(1.5), Mm(runOn ? 0.6 : 1), Mm(1.5), Mm(runOn ? 0.6 : 1)) };
        // The supplier's title is large. Other boxes get a small bold caption, and their first
        // line is set bold on its own.
        c.Blocks.Add(Para(box.Title, supplier ? px * 1.4 : px * 0.85, true));
        var first = supplier ? 0 : 1;
        if (!supplier && box.Lines.Count > 0) c.Blocks.Add(Para(box.Lines[0], px, true));
        // Run-on mode, used on A5, joins the remaining lines with bars into one paragraph and
        // tightens the vertical padding; otherwise each line is its own paragraph.
        if (runOn)
        {
            if (box.Lines.Count > first)
                c.Blocks.Add(Para(string.Join("  |  ", box.Lines.Skip(first)), px));
        }
        else
            foreach (var line in box.Lines.Skip(first)) c.Blocks.Add(Para(line, px));
        return c;
    }

    private static TableCell FactsCell(IReadOnlyList<Fact> facts, double px, int perRow, Thickness border)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        // Each fact takes a label column and a wider value column, and this pair repeats perRow
        // times.
        for (var c = 0; c < perRow; c++)
        {
            t.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            t.Columns.Add(new TableColumn { Width = new GridLength(1.5, GridUnitType.Star) });
        }
        var g = new TableRowGroup();
        // Facts are taken perRow at a time, so a short last row simply has fewer cells.
        for (var i = 0; i < facts.Count; i += perRow)
        {
            var row = new TableRow();
            foreach (var f in facts.Skip(i).Take(perRow))
            {
                row.Cells.Add(Cell(f.Label, px, false, false, new Thickness(0)));
                row.Cells.Add(Cell(f.Value, px, true, false, new Thickness(0)));
            }
            g.Rows.Add(row);
        }
        t.RowGroups.Add(g);
        return new TableCell(t) { Padding = new Thickness(Mm(1)), BorderBrush = Brushes.Black, BorderThickness = border };
    }

    private static Table Ruled(bool top, params double[] widths)
    {
        // The left, right and bottom rules are always drawn and the top rule only on request, so
        // stacked tables share their dividers.
        var t = new Table { CellSpacing = 0, BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(Line, top ? Line : 0, Line, Line), Margin = new Thickness(0) };
        foreach (var w in widths) t.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        t.RowGroups.Add(new TableRowGroup());
        return t;
    }

    /// <summary>
    /// ItemColumns, Headings and DrawHeadings all assume this 0.8 mm and 0.4 mm padding; changing
    /// it here misaligns the repeated headings.
    /// </summary>
    private static TableCell Cell(string text, double size, bool bold, bool right, Thickness border) => new(Para(text, size, bold,
        right ? TextAlignment.Right : TextAlignment.Left))
    {
        BorderBrush = Brushes.Black,
        BorderThickness = border,
        Padding = new Thickness(Mm(0.8), Mm(0.4), Mm(0.8), Mm(0.4)),
    };

    /// <summary>
    /// Top and bottom set the vertical spacing as paragraph margins.
    /// </summary>
    private static Paragraph Para(string text, double size, bool bold = false, TextAlignment align = TextAlignment.Left,
        double top = 0, double bottom = 0) => new(new Run(text))
    {
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = align,
            Margin = new Thickness(0, top, 0, bottom),
        };
}
