using System.Collections.Generic;
using UnityEngine.UIElements;
using KydlCore.Ui;

namespace WelbeTec.Ui
{
    /// <summary>One titled block of labelled rows.</summary>
    internal sealed class DetailGroup
    {
        internal readonly string Title;
        internal readonly List<DetailRow> Rows = new List<DetailRow>();

        internal DetailGroup(string title)
        {
            // A null title becomes empty, so the heading and ToString never see null.
            Title = title ?? "";
        }

        internal DetailRow Add(string label, string value, string maxValue = "")
        {
            DetailRow row = new DetailRow(label, value, maxValue);
            Rows.Add(row);
            return row;
        }

        public override string ToString()
        {
            return Title + " (" + Rows.Count + " rows)";
        }
    }

    /// <summary>One labelled stat: a name, the stat at this mount's star rating, and (optionally) the same stat at max stars.</summary>
    internal sealed class DetailRow
    {
        internal readonly string Label;
        internal readonly string Value;
        internal readonly string MaxValue;
        /// <summary>
        /// Safe to read Length without a null check because the constructor turns a null max into
        /// an empty string; an empty max means no max.
        /// </summary>
        internal bool HasMax { get { return MaxValue.Length > 0; } }

        internal DetailRow(string label, string value, string maxValue = "")
        {
            // Nulls become empty strings, so rows render as blank cells and HasMax can read Length
            // directly.
            Label = label ?? "";
            Value = value ?? "";
            MaxValue = maxValue ?? "";
        }

        public override string ToString()
        {
            return Label + " = " + Value + (HasMax ? " -> " + MaxValue : "");
        }
    }

    /// <summary>
    /// Builds the calculator's pure-visual detail panel; the caller fills it.
    /// Groups of <c>Label  Value[  Max]</c> rows inside <c>#kydl-details</c>; a group with max values gets a column header
    /// above the value columns. <c>flex-shrink: 0</c> on the panel, on every row and on every fixed-width cell.
    /// </summary>
    internal static class DetailsView
    {
        private const float LabelWidth = 210f;
        private const float ValueWidth = 140f;   // two columns: the value at this mount's stars, and the same stat at max stars

        internal static VisualElement Build(IList<DetailGroup> groups, string qualityHeader, string maxQualityHeader)
        {
            VisualElement panel = new VisualElement { name = "kydl-details" };
            panel.style.flexShrink = 0f;

            int rows = 0;
            if (groups != null)
            {
                foreach (DetailGroup group in groups)
                {
                    panel.Add(UiControls.Heading(group.Title));
                    // One row with a max is enough to make the whole block a comparison block with
                    // a column header.
                    bool compare = false;
                    foreach (DetailRow row in group.Rows) { if (row.HasMax) { compare = true; break; } }
                    if (compare) panel.Add(ColumnHeader(qualityHeader, maxQualityHeader));
                    foreach (DetailRow row in group.Rows)
                    {
                        panel.Add(StatRow(row, compare));
                        rows++;
                    }
                }
            }
            // A null group list gives an empty panel and logs 0 groups.
            UiLog.Verbose("DetailsView: " + (groups != null ? groups.Count : 0) + " group(s), " + rows + " row(s)");
            return panel;
        }

        /// <summary>Headers above the value columns only; the label column's header cell stays empty.</summary>
        private static VisualElement ColumnHeader(string q, string max)
        {
            VisualElement row = RowBox();
            // The empty label cell keeps the two header cells lined up over the value columns.
            row.Add(Cell("", LabelWidth, TextRole.Small));
            row.Add(Cell(q ?? "", ValueWidth, TextRole.Small));
            row.Add(Cell(max ?? "", ValueWidth, TextRole.Small));
            return row;
        }

        /// <summary>Label, value, and the max value only when both the block and the row have one.</summary>
        private static VisualElement StatRow(DetailRow row, bool blockHasMax)
        {
            VisualElement line = RowBox();
            line.Add(Cell(row.Label, LabelWidth, TextRole.Body));
            // In a comparison block, a row without a max gets a stretching value cell, so its
            // value spans both value columns instead of leaving an empty max cell.
            line.Add(Cell(row.Value, blockHasMax && row.HasMax ? ValueWidth : -1f, TextRole.Value));
            if (blockHasMax && row.HasMax) line.Add(Cell(row.MaxValue, ValueWidth, TextRole.Dim));
            return line;
        }

        private static VisualElement RowBox()
        {
            return new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.FlexStart,
                    flexShrink = 0f,
                    marginTop = 2f,
                    marginBottom = 2f,
                },
            };
        }

        /// <summary>
        /// width >= 0: a fixed column that does not shrink.
        /// width &lt; 0: takes the leftover space.
        /// </summary>
        private static Label Cell(string content, float width, TextRole role)
        {
            Label label = UiKit.TextLabel(content, role);
            // Long text wraps inside the fixed width instead of overflowing into the next column.
            label.style.whiteSpace = WhiteSpace.Normal;
            // Without flexShrink 0 a narrow panel would squeeze the columns, and the rows would no
            // longer line up with the header.
            if (width >= 0f) { label.style.width = width; label.style.flexShrink = 0f; }
            else { label.style.flexGrow = 1f; label.style.flexShrink = 1f; }
            return label;
        }
    }
}
