/*
 * Turns a list of headed stat groups into one UI Toolkit block. DetailGroup collects DetailRow
 * entries through Add. DetailsView.Build walks the groups in order and adds a heading, an optional
 * column-title row and one horizontal row per stat to a single container. A group gets the
 * two-column layout only when at least one of its rows has a max value. In such a group, a row
 * with a max gets two fixed-width value cells, and a row without one lets its value stretch across
 * the rest of the row. Null inputs become an empty block or empty text.
 */
using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine.UIElements;
using C = KydlCore.Ui.UiControls;

namespace WelbeTec.Ui
{
    /// <summary>
    /// One heading and its rows, for <see cref="DetailsView"/>. Built up with
    /// <see cref="Add"/>, one <see cref="DetailRow"/> per stat.
    /// </summary>
    internal sealed class DetailGroup
    {
        internal readonly string Title;
        internal readonly List<DetailRow> Rows = new List<DetailRow>();

        internal DetailGroup(string title)
        {
            // A null title becomes an empty string, so the heading and ToString never see null.
            Title = title ?? "";
        }

        /// <summary>
        /// Returns the new row as well as appending it. Rows keep the order they were added in,
        /// which is the order Build draws them.
        /// </summary>
        internal DetailRow Add(string label, string value, string maxValue = "")
        {
            var row = new DetailRow(label, value, maxValue);
            Rows.Add(row);
            return row;
        }

        public override string ToString()
        {
            return Title + " (" + Rows.Count + " rows)";
        }
    }

    /// <summary>
    /// One stat. <see cref="Value"/> is the value at the selected quality.
    /// <see cref="MaxValue"/> is the value at max quality, shown in a second
    /// cell, and is empty when there is none.
    /// </summary>
    internal sealed class DetailRow
    {
        internal readonly string Label;
        internal readonly string Value;
        internal readonly string MaxValue;

        internal DetailRow(string label, string value, string maxValue = "")
        {
            // Nulls become empty strings. For MaxValue this makes a missing max the same as no
            // max, since HasMax only checks the length.
            Label = label ?? "";
            Value = value ?? "";
            MaxValue = maxValue ?? "";
        }

        internal bool HasMax => MaxValue.Length > 0;

        public override string ToString()
        {
            // E.g. label Speed, value 5 and max 8 give "Speed = 5 -> 8"; without a max the result
            // is "Speed = 5".
            return Label + " = " + Value + (HasMax ? " -> " + MaxValue : "");
        }
    }

    /// <summary>
    /// Builds <see cref="DetailGroup"/>s as a visual element block: a heading per
    /// group, then a row per stat - the label, the value and, where the row has a
    /// max value, that value in a second column, with a header of the two column
    /// titles when any row in the group carries one.
    /// </summary>
    internal static class DetailsView
    {
        const int RowGap = 2;
        const float LabelWidth = 210f;
        const float ValueWidth = 140f;

        /// <summary>The block, the groups stacked one under another, each row a label column then one or two value columns.</summary>
        internal static VisualElement Build(IList<DetailGroup> groups, string qualityHeader, string maxQualityHeader)
        {
            var box = new VisualElement { name = "kydl-details" };
            box.style.flexShrink = 0f;
            int rows = 0;
            // With null groups the block stays empty, and the log reports 0 groups and 0 rows.
            if (groups != null)
                foreach (var group in groups)
                    rows += AddGroup(box, group, qualityHeader, maxQualityHeader);
            UiLog.Verbose("DetailsView: " + (groups != null ? groups.Count : 0) + " group(s), " + rows + " row(s)");
            return box;
        }

        static int AddGroup(VisualElement box, DetailGroup g, string q, string max)
        {
            box.Add(C.Heading(g.Title));
            // The header and the second column are decided per group, so one group can show two
            // columns while the next shows one.
            bool hasMax = AnyMax(g);
            if (hasMax) box.Add(ColumnHeader(q, max));
            int rows = 0;
            foreach (var row in g.Rows) { box.Add(StatRow(row, hasMax)); rows++; }
            return rows;
        }

        static bool AnyMax(DetailGroup g)
        {
            bool any = false;
            // Goes through every row without stopping early; a single row with a max value is
            // enough to make the result true.
            foreach (var row in g.Rows) any |= row.HasMax;
            return any;
        }

        static VisualElement ColumnHeader(string q, string max)
        {
            var row = RowBox();
            // An empty cell of the label width keeps the two titles above the value columns of the
            // stat rows below.
            row.Add(Cell("", LabelWidth, TextRole.Small));
            row.Add(Cell(q ?? "", ValueWidth, TextRole.Small));
            row.Add(Cell(max ?? "", ValueWidth, TextRole.Small));
            return row;
        }

        static VisualElement StatRow(DetailRow row, bool blockHasMax)
        {
            var box = RowBox();
            box.Add(Cell(row.Label, LabelWidth, TextRole.Label));
            // A value with a max next to it keeps the column width; a value alone takes the rest of the row.
            box.Add(Cell(row.Value, blockHasMax && row.HasMax ? ValueWidth : -1, TextRole.Value));
            // In a group with a header, a row without a max adds no second cell, because its value
            // has already taken the remaining width.
            if (blockHasMax && row.HasMax)
                box.Add(Cell(row.MaxValue, ValueWidth, TextRole.Hint));
            return box;
        }

        static VisualElement RowBox()
        {
            return new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.FlexStart,
                    flexShrink = 0f,
                    marginTop = RowGap,
                    marginBottom = RowGap,
                },
            };
        }

        /// <summary>A text cell of a fixed width, or growing to fill the row when <paramref name="width"/> is negative.</summary>
        static Label Cell(string content, float width, TextRole role)
        {
            var label = UiKit.TextLabel(content, role);
            label.style.whiteSpace = WhiteSpace.Normal; // wrap at space, between words - never inside one
            // A width of zero or more is fixed and will not shrink. StatRow passes -1 instead, so
            // the cell grows and shrinks with the row.
            if (width >= 0f)
            {
                label.style.width = width;
                label.style.flexShrink = 0f;
            }
            else
            {
                label.style.flexGrow = 1f;
                label.style.flexShrink = 1f;
            }
            return label;
        }
    }
}
