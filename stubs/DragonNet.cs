// Stand-in for NI's tree-grid control library (DragonNet and NationalInstruments.TestStand.TSDotNetControls):
// a small working replacement, drawn with Windows Forms, with only the members MigrationTool calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NationalInstruments.TestStand.TSDotNetControls;

namespace DragonNet
{
    /// <summary>
    /// What a value is asked for.
    /// </summary>
    public enum ValueContext
    {
        Display,
        ToolTip,
        EditInfo
    }

    /// <summary>
    /// Arguments of the value calls of a cell.
    /// </summary>
    public class TIWValueArgs
    {
        public int columnId;

        public TIWValueArgs(int columnId, ValueContext valueContext)
        {
            this.columnId = columnId;
            ValueContext = valueContext;
        }

        public int ColumnID
        {
            get
            {
                return columnId;
            }
        }

        public ValueContext ValueContext { get; set; }
    }

    /// <summary>
    /// Arguments for creating the input window of a cell.
    /// </summary>
    public class TIWCreate
    {
        public TIWCreate(int columnId)
        {
            ColumnID = columnId;
        }

        public int ColumnID { get; private set; }
    }

    /// <summary>
    /// A mouse message for a cell.
    /// </summary>
    public struct TIWMsg
    {
        public int ColumnID;
        public Data Data;
        public WndPropertyPanel Panel;
        public MouseButtons Button;
        public Point Location;
    }

    /// <summary>
    /// Arguments for the images of a cell.
    /// </summary>
    public class TIWImageArgs
    {
        public TIWImageArgs(int columnId)
        {
            ColumnID = columnId;
            ImageIndices = new List<int>();
        }

        public int ColumnID { get; private set; }
        public ImageList ImageList { get; set; }
        public List<int> ImageIndices { get; private set; }
    }

    /// <summary>
    /// The context menu of a row.
    /// </summary>
    public class TIWMenuAttributes
    {
        public ContextMenu menu;
    }

    /// <summary>
    /// A choice of a drop-down list: its text and its value.
    /// </summary>
    public class ValuePair
    {
        public ValuePair(string text, object value)
        {
            Text = text;
            Value = value;
        }

        public string Text { get; private set; }
        public object Value { get; private set; }
    }

    /// <summary>
    /// The choices of a drop-down list.
    /// </summary>
    public class TIWDropListArgs
    {
        public TIWDropListArgs(ValuePair[] items)
        {
            Items = items;
        }

        public ValuePair[] Items { get; private set; }
    }

    /// <summary>
    /// The element layout of an input window.
    /// </summary>
    public class TIWElementArgs
    {
        public TIWElementArgs(int first, int count, int selected)
        {
        }
    }

    /// <summary>
    /// Receives the mouse messages of the cells of one kind of input window.
    /// </summary>
    public class InputWindowSink
    {
        public virtual void Message(ref TIWMsg msg)
        {
        }
    }

    /// <summary>
    /// The editor of a cell.
    /// </summary>
    public class InputWindow
    {
        private static readonly InputWindowSink sSink = new InputWindowSink();

        public InputWindow(TIWCreate createStruct)
        {
        }

        public static InputWindowSink GetSink()
        {
            return sSink;
        }
    }

    /// <summary>
    /// A plain text cell.
    /// </summary>
    public class TextInputWindow : InputWindow
    {
        public TextInputWindow(TIWCreate createStruct) : base(createStruct)
        {
        }
    }

    /// <summary>
    /// A text cell with icons.
    /// </summary>
    public class IconTextInputWindow : TextInputWindow
    {
        public IconTextInputWindow(TIWCreate createStruct) : base(createStruct)
        {
        }
    }

    /// <summary>
    /// A check box cell: unchecked, checked or mixed from the numeric value.
    /// </summary>
    public class CheckBoxInputWindow : InputWindow
    {
        private static readonly CheckBoxSink sSink = new CheckBoxSink();

        public CheckBoxInputWindow(TIWCreate createStruct) : base(createStruct)
        {
        }

        public static new InputWindowSink GetSink()
        {
            return sSink;
        }

        /// <summary>
        /// A click turns unchecked into checked, checked or mixed into unchecked.
        /// </summary>
        private class CheckBoxSink : InputWindowSink
        {
            public override void Message(ref TIWMsg msg)
            {
                if (msg.Button == MouseButtons.Left)
                {
                    TIWValueArgs args = new TIWValueArgs(msg.ColumnID, ValueContext.Display);
                    long value = msg.Data.GetNumericValue(args) == (long)CheckState.Unchecked ? (long)CheckState.Checked : (long)CheckState.Unchecked;
                    msg.Data.SetNumericValue(args, value);
                    msg.Panel.Invalidate();
                }
            }
        }
    }

    /// <summary>
    /// A drop-down list cell.
    /// </summary>
    public class VariableComboBoxInputWindow : InputWindow
    {
        private static readonly ComboBoxSink sSink = new ComboBoxSink();

        public VariableComboBoxInputWindow(TIWCreate createStruct, TIWDropListArgs dropListArgs) : base(createStruct)
        {
            Items = dropListArgs.Items;
        }

        public ValuePair[] Items { get; private set; }

        public static new InputWindowSink GetSink()
        {
            return sSink;
        }

        /// <summary>
        /// A click opens the choices of the cell's input window; the one picked goes to SetObjectValue.
        /// </summary>
        private class ComboBoxSink : InputWindowSink
        {
            public override void Message(ref TIWMsg msg)
            {
                VariableComboBoxInputWindow window = msg.Data.CreateInputWindow(new TIWCreate(msg.ColumnID)) as VariableComboBoxInputWindow;
                if (msg.Button != MouseButtons.Left || window == null)
                {
                    return;
                }
                Data data = msg.Data;
                WndPropertyPanel panel = msg.Panel;
                int columnId = msg.ColumnID;
                ContextMenu menu = new ContextMenu();
                foreach (ValuePair pair in window.Items)
                {
                    object value = pair.Value;
                    menu.MenuItems.Add(pair.Text, delegate
                    {
                        data.SetObjectValue(new TIWValueArgs(columnId, ValueContext.Display), value);
                        panel.Invalidate();
                    });
                }
                menu.Show(panel, msg.Location);
            }
        }
    }

    /// <summary>
    /// The columns of a panel's header.
    /// </summary>
    public class HeaderManager
    {
        public class Column
        {
            public Column(string name, int width, int minWidth, bool editable, int id)
            {
                Name = name;
                Width = width;
                MinWidth = minWidth;
                Editable = editable;
                ID = id;
                ToolTip = "";
            }

            public string Name { get; set; }
            public int Width { get; set; }
            public int MinWidth { get; set; }
            public bool Editable { get; set; }
            public int ID { get; private set; }
            public string ToolTip { get; set; }
            public bool HiddenInHeader { get; set; }
            public TSToolTip.TSToolTipFlags ToolTipFlags { get; set; }
        }

        public class ColumnCollection : List<Column>
        {
            public void Add(string name, int width, bool editable, int id, string toolTip)
            {
                Column column = new Column(name, width, 0, editable, id);
                column.ToolTip = toolTip;
                Add(column);
            }
        }
    }

    /// <summary>
    /// A row of a panel: the panel asks it for its children and the values of its cells.
    /// </summary>
    public class Data
    {
        private readonly Dictionary<int, Data> mChildren = new Dictionary<int, Data>();
        private WndPropertyPanel mPanel;
        private bool mExpanded;

        public virtual int GetNumChildren()
        {
            return 0;
        }

        public virtual Data CreateChildData(int num)
        {
            return null;
        }

        /// <summary>
        /// The child, made once through CreateChildData and kept until the panel's root changes.
        /// </summary>
        public Data GetChild(int num)
        {
            Data child;
            if (!mChildren.TryGetValue(num, out child))
            {
                child = CreateChildData(num);
                child.mPanel = mPanel;
                mChildren.Add(num, child);
            }
            return child;
        }

        public virtual string GetStringValue(TIWValueArgs args)
        {
            return "";
        }

        /// <summary>
        /// The background of a cell; Color.Empty for the panel's own.
        /// </summary>
        public virtual Color GetBackgroundColor(int columnId, out bool useHatchBrush, out HatchStyle hatchStyle)
        {
            useHatchBrush = false;
            hatchStyle = HatchStyle.Horizontal;
            return Color.Empty;
        }

        public virtual long GetNumericValue(TIWValueArgs args)
        {
            return 0;
        }

        public virtual bool SetNumericValue(TIWValueArgs args, long value)
        {
            return false;
        }

        public virtual bool SetObjectValue(TIWValueArgs args, object itemData)
        {
            return false;
        }

        public virtual InputWindow CreateInputWindow(TIWCreate createStruct)
        {
            return null;
        }

        public virtual void MessageItem(ref TIWMsg msg)
        {
        }

        public virtual void GetImages(TIWImageArgs args)
        {
        }

        public virtual void GetContextMenu(TIWMenuAttributes menuAttr)
        {
        }

        public virtual bool CanExpandAll()
        {
            return true;
        }

        /// <summary>
        /// Expands this row and every row below it.
        /// </summary>
        public virtual bool ExpandAll()
        {
            Expand();
            for (int i = 0; i < GetNumChildren(); ++i)
            {
                GetChild(i).ExpandAll();
            }
            return true;
        }

        public void Expand()
        {
            SetExpanded(true);
        }

        public void Collapse()
        {
            SetExpanded(false);
        }

        private void SetExpanded(bool expanded)
        {
            mExpanded = expanded;
            if (mPanel != null)
            {
                mPanel.UpdateScrollBar();
            }
        }

        public bool IsExpanded()
        {
            return mExpanded;
        }

        /// <summary>
        /// The index of this row among the panel's shown rows, -1 when it isn't shown.
        /// </summary>
        public int GetRow()
        {
            return mPanel == null ? -1 : mPanel.GetVisibleRows().IndexOf(this);
        }

        internal void Attach(WndPropertyPanel panel)
        {
            mPanel = panel;
            mChildren.Clear();
        }

        internal void AddVisibleRows(List<Data> rows, List<int> depths, int depth)
        {
            for (int i = 0; i < GetNumChildren(); ++i)
            {
                Data child = GetChild(i);
                rows.Add(child);
                depths.Add(depth);
                if (child.mExpanded)
                {
                    child.AddVisibleRows(rows, depths, depth + 1);
                }
            }
        }
    }

    /// <summary>
    /// A tree grid: the root object's children are the top-level rows, one cell per column.
    /// </summary>
    public class WndPropertyPanel : Control
    {
        private const int RowHeight = 18;
        private const int Indent = 16;

        private readonly HeaderManager.ColumnCollection mColumns = new HeaderManager.ColumnCollection();
        private readonly SelectedRowCollection mSelectedRows;
        private readonly VScrollBar mScrollBar = new VScrollBar();
        private readonly ToolTip mToolTip = new ToolTip();
        private Data mRootObject;
        private int mFillFromColumn = -1;
        private int mUpdateSuspended;
        private string mToolTipText = "";

        public enum ResizeColumnOption
        {
            Proportional
        }

        /// <summary>
        /// Holds back painting while alive.
        /// </summary>
        public sealed class AutoUpdate : IDisposable
        {
            private readonly WndPropertyPanel mPanel;

            public AutoUpdate(WndPropertyPanel panel)
            {
                mPanel = panel;
                ++mPanel.mUpdateSuspended;
            }

            public void Dispose()
            {
                --mPanel.mUpdateSuspended;
                mPanel.UpdateScrollBar();
            }
        }

        /// <summary>
        /// The selected rows, in the order they were selected.
        /// </summary>
        public class SelectedRowCollection : IEnumerable<int>
        {
            private readonly List<int> mRows = new List<int>();
            private readonly WndPropertyPanel mPanel;

            internal SelectedRowCollection(WndPropertyPanel panel)
            {
                mPanel = panel;
            }

            public bool IsAnyRowSelected
            {
                get
                {
                    return mRows.Count > 0;
                }
            }

            public int LastSelectedRow
            {
                get
                {
                    return mRows.Count > 0 ? mRows[mRows.Count - 1] : -1;
                }
            }

            public void Clear()
            {
                mRows.Clear();
                mPanel.Invalidate();
            }

            public void Add(int row)
            {
                if (row >= 0 && !mRows.Contains(row))
                {
                    mRows.Add(row);
                    mPanel.Invalidate();
                }
            }

            public void Remove(int row)
            {
                mRows.Remove(row);
                mPanel.Invalidate();
            }

            public bool Contains(int row)
            {
                return mRows.Contains(row);
            }

            public IEnumerator<int> GetEnumerator()
            {
                return new List<int>(mRows).GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        public WndPropertyPanel()
        {
            mSelectedRows = new SelectedRowCollection(this);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            mScrollBar.Dock = DockStyle.Right;
            mScrollBar.ValueChanged += delegate { Invalidate(); };
            Controls.Add(mScrollBar);
            FocusCellColumnIndex = 0;
        }

        public ColumnHeaderStyle HeaderStyle { get; set; }

        public HeaderManager.ColumnCollection Columns
        {
            get
            {
                return mColumns;
            }
        }

        public SelectedRowCollection SelectedRows
        {
            get
            {
                return mSelectedRows;
            }
        }

        public int FocusCellColumnIndex { get; private set; }

        public int FocusCellRow { get; private set; }

        /// <summary>
        /// The root object; setting it rebuilds the rows.
        /// </summary>
        public Data RootObject
        {
            get
            {
                return mRootObject;
            }
            set
            {
                mRootObject = value;
                if (mRootObject != null)
                {
                    mRootObject.Attach(this);
                }
                mSelectedRows.Clear();
                UpdateScrollBar();
            }
        }

        public Point ScrollPosition
        {
            get
            {
                return new Point(0, mScrollBar.Value);
            }
            set
            {
                mScrollBar.Value = Math.Max(mScrollBar.Minimum, Math.Min(value.Y, mScrollBar.Maximum - mScrollBar.LargeChange + 1));
            }
        }

        private int HeaderHeight
        {
            get
            {
                return HeaderStyle == ColumnHeaderStyle.None ? 0 : RowHeight + 2;
            }
        }

        private int TreeColumnIndex
        {
            get
            {
                int index = mColumns.FindIndex(c => !c.HiddenInHeader);
                return Math.Max(index, 0);
            }
        }

        public Data GetRowData(int row)
        {
            return GetVisibleRows()[row];
        }

        public void SetFocusCell(int row, int column)
        {
            FocusCellRow = row;
            FocusCellColumnIndex = column;
            Invalidate();
        }

        /// <summary>
        /// Sizes the columns from firstColumn on so that all columns fill the control.
        /// </summary>
        public void ResizeColumnsToFillControl(int firstColumn, ResizeColumnOption option)
        {
            mFillFromColumn = firstColumn;
            int available = ClientSize.Width - mScrollBar.Width;
            int resizedWidth = 0;
            for (int i = 0; i < mColumns.Count; ++i)
            {
                if (i < firstColumn)
                {
                    available -= mColumns[i].Width;
                }
                else
                {
                    resizedWidth += mColumns[i].Width;
                }
            }
            for (int i = firstColumn; i < mColumns.Count && resizedWidth > 0 && available > 0; ++i)
            {
                mColumns[i].Width = Math.Max(mColumns[i].MinWidth, mColumns[i].Width * available / resizedWidth);
            }
            Invalidate();
        }

        internal List<Data> GetVisibleRows()
        {
            List<int> depths;
            return GetVisibleRows(out depths);
        }

        private List<Data> GetVisibleRows(out List<int> depths)
        {
            List<Data> rows = new List<Data>();
            depths = new List<int>();
            if (mRootObject != null)
            {
                mRootObject.AddVisibleRows(rows, depths, 0);
            }
            return rows;
        }

        internal void UpdateScrollBar()
        {
            if (mUpdateSuspended > 0)
            {
                return;
            }
            int pageHeight = Math.Max(ClientSize.Height - HeaderHeight, 1);
            mScrollBar.Maximum = Math.Max(GetVisibleRows().Count * RowHeight, 1);
            mScrollBar.LargeChange = pageHeight;
            mScrollBar.SmallChange = RowHeight;
            mScrollBar.Enabled = mScrollBar.Maximum > pageHeight;
            Invalidate();
        }

        private int ColumnLeft(int column)
        {
            int left = 0;
            for (int i = 0; i < column; ++i)
            {
                left += mColumns[i].Width;
            }
            return left;
        }

        private int ColumnAt(int x)
        {
            for (int i = 0, left = 0; i < mColumns.Count; left += mColumns[i].Width, ++i)
            {
                if (x >= left && x < left + mColumns[i].Width)
                {
                    return i;
                }
            }
            return -1;
        }

        private int RowAt(int y)
        {
            return y < HeaderHeight ? -1 : (y - HeaderHeight + mScrollBar.Value) / RowHeight;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (mFillFromColumn >= 0)
            {
                ResizeColumnsToFillControl(mFillFromColumn, ResizeColumnOption.Proportional);
            }
            UpdateScrollBar();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            List<int> depths;
            List<Data> rows = GetVisibleRows(out depths);
            StringFormat format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
            int first = mScrollBar.Value / RowHeight;
            for (int row = first; row < rows.Count; ++row)
            {
                int top = HeaderHeight + row * RowHeight - mScrollBar.Value;
                if (top > ClientSize.Height)
                {
                    break;
                }
                bool selected = mSelectedRows.Contains(row);
                for (int column = 0; column < mColumns.Count; ++column)
                {
                    Rectangle cell = new Rectangle(ColumnLeft(column), top, mColumns[column].Width, RowHeight);
                    PaintCell(g, rows[row], depths[row], column, cell, selected, format);
                }
            }
            if (HeaderHeight > 0)
            {
                for (int column = 0; column < mColumns.Count; ++column)
                {
                    Rectangle cell = new Rectangle(ColumnLeft(column), 0, mColumns[column].Width, HeaderHeight);
                    g.FillRectangle(SystemBrushes.Control, cell);
                    g.DrawRectangle(SystemPens.ControlDark, cell.X, cell.Y, cell.Width - 1, cell.Height - 1);
                    if (!mColumns[column].HiddenInHeader)
                    {
                        g.DrawString(mColumns[column].Name, Font, SystemBrushes.ControlText, new Rectangle(cell.X + 3, cell.Y, cell.Width - 6, cell.Height), format);
                    }
                }
            }
        }

        private void PaintCell(Graphics g, Data data, int depth, int column, Rectangle cell, bool selected, StringFormat format)
        {
            int columnId = mColumns[column].ID;
            bool useHatchBrush;
            HatchStyle hatchStyle;
            Color background = data.GetBackgroundColor(columnId, out useHatchBrush, out hatchStyle);
            bool highlighted = selected && background.IsEmpty;
            if (background.IsEmpty)
            {
                background = highlighted ? SystemColors.Highlight : BackColor;
            }
            using (Brush brush = useHatchBrush ? (Brush)new HatchBrush(hatchStyle, SystemColors.ControlDark, background) : new SolidBrush(background))
            {
                g.FillRectangle(brush, cell);
            }
            g.DrawLine(SystemPens.ControlLight, cell.Left, cell.Bottom - 1, cell.Right, cell.Bottom - 1);
            int x = cell.X + 2;
            if (column == TreeColumnIndex)
            {
                x += depth * Indent;
                if (data.GetNumChildren() > 0)
                {
                    Rectangle glyph = new Rectangle(x, cell.Y + 4, 9, 9);
                    g.DrawRectangle(SystemPens.ControlDark, glyph);
                    g.DrawLine(SystemPens.ControlText, glyph.X + 2, glyph.Y + 4, glyph.X + 7, glyph.Y + 4);
                    if (!data.IsExpanded())
                    {
                        g.DrawLine(SystemPens.ControlText, glyph.X + 4, glyph.Y + 2, glyph.X + 4, glyph.Y + 7);
                    }
                }
                x += Indent;
            }
            if (data.CreateInputWindow(new TIWCreate(columnId)) is CheckBoxInputWindow)
            {
                CheckState state = (CheckState)data.GetNumericValue(new TIWValueArgs(columnId, ValueContext.Display));
                Rectangle box = new Rectangle(cell.X + (cell.Width - 13) / 2, cell.Y + 2, 13, 13);
                ControlPaint.DrawCheckBox(g, box, (state == CheckState.Checked ? ButtonState.Checked : ButtonState.Normal) | ButtonState.Flat);
                if (state == CheckState.Indeterminate)
                {
                    g.FillRectangle(SystemBrushes.ControlDarkDark, box.X + 3, box.Y + 3, box.Width - 6, box.Height - 6);
                }
                return;
            }
            TIWImageArgs imageArgs = new TIWImageArgs(columnId);
            data.GetImages(imageArgs);
            if (imageArgs.ImageList != null)
            {
                foreach (int index in imageArgs.ImageIndices)
                {
                    if (index >= 0 && index < imageArgs.ImageList.Images.Count)
                    {
                        g.DrawImage(imageArgs.ImageList.Images[index], x, cell.Y + 1, 16, 16);
                        x += 18;
                    }
                }
            }
            string text = data.GetStringValue(new TIWValueArgs(columnId, ValueContext.Display));
            Brush textBrush = highlighted ? SystemBrushes.HighlightText : SystemBrushes.WindowText;
            g.DrawString(text, Font, textBrush, new Rectangle(x, cell.Y, Math.Max(cell.Right - x - 2, 0), cell.Height), format);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            int row = RowAt(e.Y);
            int column = ColumnAt(e.X);
            List<int> depths;
            List<Data> rows = GetVisibleRows(out depths);
            if (row < 0 || row >= rows.Count || column < 0)
            {
                return;
            }
            Data data = rows[row];
            int glyphLeft = ColumnLeft(column) + 2 + depths[row] * Indent;
            if (e.Button == MouseButtons.Left && column == TreeColumnIndex && data.GetNumChildren() > 0 && e.X >= glyphLeft && e.X < glyphLeft + Indent)
            {
                if (data.IsExpanded())
                {
                    data.Collapse();
                }
                else
                {
                    data.Expand();
                }
                return;
            }
            if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Control) != 0)
            {
                if (mSelectedRows.Contains(row))
                {
                    mSelectedRows.Remove(row);
                }
                else
                {
                    mSelectedRows.Add(row);
                }
            }
            else if (e.Button == MouseButtons.Left || !mSelectedRows.Contains(row))
            {
                mSelectedRows.Clear();
                mSelectedRows.Add(row);
            }
            SetFocusCell(row, column);
            if (e.Button == MouseButtons.Right)
            {
                TIWMenuAttributes menuAttr = new TIWMenuAttributes();
                data.GetContextMenu(menuAttr);
                if (menuAttr.menu != null)
                {
                    menuAttr.menu.Show(this, e.Location);
                }
                return;
            }
            TIWMsg msg = new TIWMsg { ColumnID = mColumns[column].ID, Data = data, Panel = this, Button = e.Button, Location = e.Location };
            data.MessageItem(ref msg);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            ScrollPosition = new Point(0, mScrollBar.Value - Math.Sign(e.Delta) * 3 * RowHeight);
        }

        /// <summary>
        /// Shows a column's tooltip over its header, and a cell's tooltip text over the cell (only when the
        /// text doesn't fit, where the column's flags say OnlyShowIfTruncated).
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int column = ColumnAt(e.X);
            int row = RowAt(e.Y);
            List<Data> rows = GetVisibleRows();
            string text = "";
            if (column >= 0 && row < 0)
            {
                text = mColumns[column].ToolTip;
            }
            else if (column >= 0 && row < rows.Count)
            {
                int columnId = mColumns[column].ID;
                string display = rows[row].GetStringValue(new TIWValueArgs(columnId, ValueContext.Display));
                text = rows[row].GetStringValue(new TIWValueArgs(columnId, ValueContext.ToolTip));
                bool truncated;
                using (Graphics g = CreateGraphics())
                {
                    truncated = g.MeasureString(display, Font).Width > mColumns[column].Width - Indent;
                }
                if ((mColumns[column].ToolTipFlags & TSToolTip.TSToolTipFlags.OnlyShowIfTruncated) != 0 && !truncated)
                {
                    text = "";
                }
            }
            if (text != mToolTipText)
            {
                mToolTipText = text;
                mToolTip.SetToolTip(this, text);
            }
        }
    }
}

namespace NationalInstruments.TestStand.TSDotNetControls
{
    /// <summary>
    /// A drop-down list cell of the TestStand controls.
    /// </summary>
    public class VariableComboBoxInputWindowEx : DragonNet.VariableComboBoxInputWindow
    {
        public VariableComboBoxInputWindowEx(DragonNet.TIWCreate createStruct, DragonNet.TIWDropListArgs dropListArgs, DragonNet.TIWElementArgs elementArgs) : base(createStruct, dropListArgs)
        {
        }
    }

    /// <summary>
    /// The TestStand tooltip.
    /// </summary>
    public static class TSToolTip
    {
        [Flags]
        public enum TSToolTipFlags
        {
            None = 0,
            OnlyShowIfTruncated = 0x1
        }
    }
}
