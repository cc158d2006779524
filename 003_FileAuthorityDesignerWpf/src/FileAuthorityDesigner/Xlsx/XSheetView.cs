/*
 * Draws one sheet of an XWorkbook as a spreadsheet grid and lets the user scroll, select, zoom,
 * copy and filter it, but never changes a value. The workbook is read only while holding the lock
 * from Sync. MeasureSheet sets how many rows and columns exist, and ApplyFilters builds m_rowMap,
 * which maps display rows to sheet rows; scroll and selection fields hold display rows, and
 * SheetRow and DisplayRow convert at the edges. ResetMetrics rebuilds fonts, cached Looks and
 * scroll bars whenever zoom, font or DPI change. Painting gathers the visible Spans and draws in
 * layers, so later layers lie on top.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace FileAuthorityDesigner.Xlsx
{
	/// <summary>
	/// XWorkbook のシートを表示する WinForms のコントロール（一覧画面の「シート」）。<br/>
	/// セルの値と書式（太字・下線・文字色・文字サイズ・塗りつぶし・横位置・下罫線・表示形式）、
	/// 列幅、固定した行と列、オートフィルタを描き、スクロール・選択・拡大縮小・コピーができる。
	/// </summary>
	/// <remarks>
	/// 行と列は XSheet.Cells と同じ 0 始まり。値は書き換えない（編集は CellEditRequested を受けた側）。
	/// ブックは <see cref="SyncRoot"/> のロックの中で読む。
	/// </remarks>
	internal sealed class XSheetView : Control
	{
		/// <summary>
		/// 表示した範囲の 1 行または 1 列（表示の位置と大きさ）
		/// </summary>
		private struct Span
		{
			public int Index;       // 表示行（フィルタ後の並び）または列
			/// <summary>
			/// Start is the pixel x or y where the row or column begins in the control, and Size is
			/// its height or width. IsFrozen stops PaintCellText from spilling text between frozen
			/// and scrolling columns.
			/// </summary>
			public int Start;
			public int Size;
			public bool IsFrozen;
		}

		/// <summary>
		/// スタイル 1 つ分の描き方（スタイル番号ごとにキャッシュする）
		/// </summary>
		private sealed class Look
		{
			/// <summary>
			/// Font comes from m_cellFonts and is shared between Looks; ClearFonts disposes it, so
			/// a Look must not outlive that cache.
			/// </summary>
			public Font Font;
			public Color Fore;
			public Color? Fill;
			public string Align;        // left / center / right、null は値の種類で決める
			public string NumberFormat;
			/// <summary>
			/// Set from the style's number format; it makes TextOf turn a double into a date.
			/// </summary>
			public bool IsDate;
			public int BorderWidth;     // 下罫線の太さ（0 はなし）
			public Color BorderColor;
		}

		/// <summary>
		/// 列の定義がないときの列幅（文字数、XColumn.Width と同じく余白込み）
		/// </summary>
		private const double DEFAULT_WIDTH = 8.43 + XRange.COLUMN_WIDTH_PADDING;
		/// <summary>
		/// コピーできるセルの数の上限
		/// </summary>
		private const long COPY_MAX_CELLS = 1000000;
		/// <summary>
		/// 空白セルのフィルタの Key 値
		/// </summary>
		private const string BLANK_KEY = "";

		/// <summary>
		/// m_sheet is null when there is no workbook or the workbook has no sheets, and most
		/// methods return early in that case.
		/// </summary>
		private XWorkbook m_workbook;
		private XSheet m_sheet;
		private readonly object m_lock = new object();
		private float m_fZoom = 1f;

		// 表示する広さ（値のある範囲）とフィルタ
		private int m_nRows;
		private int m_nColumns;
		/// <summary>
		/// Sorted ascending, because ApplyFilters adds rows in order; DisplayRow's BinarySearch
		/// depends on that order.
		/// </summary>
		private List<int> m_rowMap;     // フィルタ中の表示行 → シートの行（null はフィルタなし）
		/// <summary>
		/// Key is a column, value is the set of trimmed cell texts allowed there (BLANK_KEY for
		/// empty cells). A row shows only when every filtered column's text is in its set.
		/// </summary>
		private readonly Dictionary<int, HashSet<string>> m_filters = new Dictionary<int, HashSet<string>>();

		// スクロール位置（固定した行・列の次から数える）と選択（表示行と列）
		private int m_nTopRow;
		private int m_nLeftColumn;
		/// <summary>
		/// The active cell gets the focus frame; the anchor is the opposite corner of the selection
		/// rectangle. It equals the active cell unless the selection was extended with Shift or by
		/// dragging.
		/// </summary>
		private int m_nActiveRow;
		private int m_nActiveColumn;
		private int m_nAnchorRow;
		private int m_nAnchorColumn;
		private bool m_IsDragging;

		// 大きさ（拡大率とフォントから決まる）
		private Font m_baseFont;
		/// <summary>
		/// Multiplies a size in points from the sheet by this to get pixels; ResetMetrics shows how
		/// it is derived.
		/// </summary>
		private float m_fPointScale;    // ポイント → ピクセル
		/// <summary>
		/// Average pixel width of one digit in m_baseFont; column widths in characters are
		/// multiplied by it.
		/// </summary>
		private double m_dDigitWidth;   // 列幅 1 文字分のピクセル
		private int m_nHeaderHeight;
		private int m_nRowHeaderWidth;
		private int m_nTabHeight;
		/// <summary>
		/// Keyed by bold, underline and half-point size, so cells with the same look share one
		/// Font.
		/// </summary>
		private readonly Dictionary<string, Font> m_cellFonts = new Dictionary<string, Font>();
		/// <summary>
		/// Keyed by style number. It is cleared together with the fonts, because each Look holds
		/// one of them.
		/// </summary>
		private readonly Dictionary<int, Look> m_looks = new Dictionary<int, Look>();
		private readonly GdiFontCache m_hfonts = new GdiFontCache();

		private readonly VScrollBar m_vScroll = new VScrollBar();
		private readonly HScrollBar m_hScroll = new HScrollBar();
		/// <summary>
		/// True while UpdateScrollBars writes scroll bar values, so Scrolled ignores the
		/// ValueChanged events that writing causes.
		/// </summary>
		private bool m_IsSettingScroll;
		private readonly ContextMenuStrip m_menu = new ContextMenuStrip();
		private readonly ToolTip m_toolTip = new ToolTip();
		private string m_strToolTip;

		/// <summary>
		/// 拡大率が変わったとき
		/// </summary>
		public event EventHandler ZoomChanged;
		/// <summary>
		/// アクティブセルまたは選択範囲が変わったとき
		/// </summary>
		public event EventHandler SelectionChanged;
		/// <summary>
		/// セルの編集を求められたとき（ダブルクリック、F2、<see cref="RequestEditActiveCell"/>）
		/// </summary>
		public event EventHandler<XCellEventArgs> CellEditRequested;
		/// <summary>
		/// セルの右クリックメニューを開く直前
		/// </summary>
		public event EventHandler CellMenuOpening;

		/// <summary>
		/// セルの右クリックメニューの最後に足す項目
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ToolStripItem[] CellMenuExtraItems { get; set; }

		/// <summary>
		/// セルのツールチップ（シート・行・列から文字を返す。null はなし）
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Func<XSheet, int, int, string> CellToolTip { get; set; }

		/// <summary>
		/// ブックを読むときにロックするオブジェクト（null はこのコントロールだけのロック）
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot { get; set; }

		/// <summary>
		/// 拡大率（1 = 100%）
		/// </summary>
		public float Zoom
		{
			get { return m_fZoom; }
		}

		/// <summary>
		/// 表示中のシート（ブックがなければ null）
		/// </summary>
		public XSheet ActiveSheet
		{
			get { return m_sheet; }
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public XSheetView()
		{
			// UserPaint with double buffering draws the whole grid in OnPaint without flicker;
			// Selectable and TabStop let the control take focus and receive keys.
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
				ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
			TabStop = true;
			BackColor = SystemColors.Window;
			m_vScroll.TabStop = false;
			m_hScroll.TabStop = false;
			// Either bar changing runs Scrolled, which copies its Value into m_nTopRow or
			// m_nLeftColumn.
			m_vScroll.ValueChanged += (s, e) => Scrolled(true);
			m_hScroll.ValueChanged += (s, e) => Scrolled(false);
			Controls.Add(m_vScroll);
			Controls.Add(m_hScroll);
			// Run here so m_baseFont and the sizes exist before the first layout or paint reads
			// them.
			ResetMetrics();
		}

		/// <summary>
		/// 表示するブックを替える（null は何も表示しない）。ブックのアクティブシートから表示する
		/// </summary>
		public void SetWorkbook(XWorkbook workbook)
		{
			m_workbook = workbook;
			XSheet sheet = null;
			if (workbook != null)
			{
				lock (Sync)
				{
					// Falls back to the first sheet; with no sheets, ShowSheet(null) shows an
					// empty control.
					sheet = workbook.ActiveSheet ?? (workbook.Sheets.Count > 0 ? workbook.Sheets[0] : null);
				}
			}
			ShowSheet(sheet);
		}

		/// <summary>
		/// 拡大率を変える（変わったときは ZoomChanged を起こす）
		/// </summary>
		public void SetZoom(float fZoom)
		{
			// An absurd value would make zero-sized fonts; the host keeps its own range.
			fZoom = Math.Max(0.1f, Math.Min(10f, fZoom));
			// Changes under 0.001 return early, so repeated calls rebuild no fonts and raise no
			// ZoomChanged.
			if (Math.Abs(fZoom - m_fZoom) < 0.001f)
			{
				return;
			}
			m_fZoom = fZoom;
			ResetMetrics();
			if (ZoomChanged != null)
			{
				ZoomChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// アクティブセル（シートの行と列）。シートがなければ false
		/// </summary>
		public bool TryGetActiveCell(out int nRow, out int nColumn)
		{
			nRow = 0;
			nColumn = 0;
			if (m_sheet == null)
			{
				return false;
			}
			// The row is converted to a sheet row; the column is returned unchanged because
			// columns are never filtered.
			nRow = SheetRow(m_nActiveRow);
			nColumn = m_nActiveColumn;
			return true;
		}

		/// <summary>
		/// アクティブセルの編集を求める（CellEditRequested を起こす）
		/// </summary>
		public void RequestEditActiveCell()
		{
			int nRow, nColumn;
			if (TryGetActiveCell(out nRow, out nColumn) && CellEditRequested != null)
			{
				CellEditRequested(this, new XCellEventArgs(m_sheet, nRow, nColumn));
			}
		}

		/// <summary>
		/// ブックの変更を表示に反映する
		/// </summary>
		public void RefreshView()
		{
			if (m_sheet != null)
			{
				// Active and anchor are kept as sheet rows while the row map is rebuilt, then
				// mapped back. A row now hidden by a filter moves to the next visible row.
				int nActiveRow = SheetRow(m_nActiveRow);
				int nAnchorRow = SheetRow(m_nAnchorRow);
				lock (Sync)
				{
					MeasureSheet();
					ApplyFilters();
				}
				m_nActiveRow = DisplayRow(nActiveRow);
				m_nAnchorRow = DisplayRow(nAnchorRow);
			}
			UpdateScrollBars();
			Invalidate();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Releases the HFONTs, cell fonts and base font, which are not child controls and
				// so are not disposed by the base class.
				ClearFonts();
				m_menu.Dispose();
				m_toolTip.Dispose();
			}
			base.Dispose(disposing);
		}

		//------------------------------
		// シートと大きさ
		//------------------------------

		private object Sync
		{
			// With no SyncRoot from the host, the control locks only against itself.
			get { return SyncRoot ?? m_lock; }
		}

		/// <summary>
		/// シートを表示する。スクロールと選択は先頭に、フィルタはなしに戻す
		/// </summary>
		private void ShowSheet(XSheet sheet)
		{
			m_sheet = sheet;
			// Filters are keyed by column of the old sheet, so they are dropped along with the row
			// map.
			m_filters.Clear();
			m_rowMap = null;
			m_nTopRow = 0;
			m_nLeftColumn = 0;
			m_nActiveRow = m_nAnchorRow = 0;
			m_nActiveColumn = m_nAnchorColumn = 0;
			if (sheet != null)
			{
				lock (Sync)
				{
					MeasureSheet();
				}
				// The active cell starts on the first cell below and right of the frozen panes.
				m_nActiveRow = m_nAnchorRow = Math.Min(FrozenRows, Math.Max(0, RowCount - 1));
				// Example: FreezeRows 2 on a 20-row sheet puts the active cell on display row 2,
				// the first scrolling row. On a one-row sheet, Min(2, 0) gives row 0.
				m_nActiveColumn = m_nAnchorColumn = Math.Min(FrozenColumns, Math.Max(0, m_nColumns - 1));
			}
			ResetMetrics();
			RaiseSelectionChanged();
		}

		/// <summary>
		/// 値のある範囲から、表示する行と列の数を決める（ロックの中で呼ぶ）
		/// </summary>
		private void MeasureSheet()
		{
			// Row2 and Column2 are zero-based last indexes, hence the + 1. Frozen panes and the
			// AutoFilter header row and columns count even when empty. Example: Row2 9 with
			// FreezeRows 12 gives 13 rows.
			XRange used = m_sheet.UsedRange;
			m_nRows = Math.Max(used.Row2, m_sheet.FreezeRows) + 1;
			m_nColumns = Math.Max(used.Column2, m_sheet.FreezeColumns) + 1;
			if (m_sheet.AutoFilter != null)
			{
				m_nRows = Math.Max(m_nRows, m_sheet.AutoFilter.Row1 + 1);
				m_nColumns = Math.Max(m_nColumns, m_sheet.AutoFilter.Column2 + 1);
			}
		}

		/// <summary>
		/// 表示する行の数（フィルタで隠した行は数えない）
		/// </summary>
		private int RowCount
		{
			get { return m_rowMap != null ? m_rowMap.Count : m_nRows; }
		}

		private int FrozenRows
		{
			// Capped at RowCount so RowSpace and the paint loops never reach past the rows there
			// are.
			get { return m_sheet == null ? 0 : Math.Min(m_sheet.FreezeRows, RowCount); }
		}

		private int FrozenColumns
		{
			get { return m_sheet == null ? 0 : Math.Min(m_sheet.FreezeColumns, m_nColumns); }
		}

		/// <summary>
		/// 表示行 → シートの行
		/// </summary>
		private int SheetRow(int nDisplayRow)
		{
			if (m_rowMap == null)
			{
				return nDisplayRow;
			}
			// Out-of-range display rows are clamped into the map; an empty map gives sheet row 0.
			return m_rowMap.Count == 0 ? 0 : m_rowMap[Math.Max(0, Math.Min(m_rowMap.Count - 1, nDisplayRow))];
		}

		/// <summary>
		/// シートの行 → 表示行（フィルタで隠れていれば次に見える行）
		/// </summary>
		private int DisplayRow(int nSheetRow)
		{
			int nRow = nSheetRow;
			if (m_rowMap != null)
			{
				// When the row is absent, BinarySearch returns the complement of where it would
				// go, which is the next kept row. Example: map [0, 1, 4, 7] and sheet row 5 give
				// ~(-4) = 3, which is sheet row 7. A row past the last one is then clamped to
				// RowCount - 1.
				nRow = m_rowMap.BinarySearch(nSheetRow);
				if (nRow < 0)
				{
					nRow = ~nRow;
				}
			}
			return Math.Max(0, Math.Min(RowCount - 1, nRow));
		}

		/// <summary>
		/// 拡大率とフォントから大きさを決め直す
		/// </summary>
		private void ResetMetrics()
		{
			// Fonts and Looks sized for the old zoom are dropped first; LookOf and CellFont
			// rebuild them on the next paint.
			ClearFonts();
			Font font = Font;
			// Never below 1 pt, because SetZoom allows down to 0.1 and a small font could round to
			// nothing.
			m_baseFont = new Font(font.FontFamily, Math.Max(1f, font.SizeInPoints * m_fZoom), GraphicsUnit.Point);
			// Sheet sizes are in Excel's units for an 11 pt font; they are scaled to this font so
			// the grid keeps the proportions it has in Excel.
			m_fPointScale = DeviceDpi / 72f * font.SizeInPoints / 11f * m_fZoom;
			// Measuring ten digits and dividing by ten keeps the fraction of a pixel that one
			// digit would lose.
			m_dDigitWidth = TextRenderer.MeasureText("0000000000", m_baseFont, Size.Empty, TextFormatFlags.NoPadding).Width / 10.0;
			m_nHeaderHeight = m_baseFont.Height + 6;
			m_nTabHeight = Math.Max(SystemInformation.HorizontalScrollBarHeight, m_baseFont.Height + 6);
			// Wide enough for five digits at least, since empty rows are shown past the last one.
			m_nRowHeaderWidth = TextRenderer.MeasureText(Math.Max(m_nRows, 10000).ToString(CultureInfo.InvariantCulture),
				m_baseFont, Size.Empty, TextFormatFlags.NoPadding).Width + 12;
			// The bars are placed first, because UpdateScrollBars sizes its pages from the space
			// left around them.
			LayoutScrollBars();
			UpdateScrollBars();
			Invalidate();
		}

		private void ClearFonts()
		{
			// The HFONTs are made from these fonts, so they go first.
			m_hfonts.Clear();
			// Only cached fonts are disposed here; the Looks that referred to them are cleared
			// just after.
			foreach (Font font in m_cellFonts.Values)
			{
				font.Dispose();
			}
			m_cellFonts.Clear();
			m_looks.Clear();
			if (m_baseFont != null)
			{
				m_baseFont.Dispose();
				m_baseFont = null;
			}
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			ResetMetrics();
		}

		protected override void OnDpiChangedAfterParent(EventArgs e)
		{
			base.OnDpiChangedAfterParent(e);
			ResetMetrics();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			LayoutScrollBars();
			UpdateScrollBars();
		}

		private int ColumnWidth(int nColumn)
		{
			// A hidden column is 0 px, so it takes no space and NextColumn passes over it. Other
			// columns are at least 2 px. Example: width 10 with a 7 px digit gives 70 px.
			XColumn column = m_sheet.FindColumn(nColumn);
			if (column != null && column.Hidden)
			{
				return 0;
			}
			return Math.Max(2, (int)Math.Round((column != null ? column.Width : DEFAULT_WIDTH) * m_dDigitWidth));
		}

		private int RowHeight(int nDisplayRow)
		{
			// Takes a display row. The row's own height is used when set, otherwise the sheet
			// default, and the result is at least 4 px.
			XRow row = m_sheet.GetRow(SheetRow(nDisplayRow));
			double dPoints = row != null && row.Height > 0 ? row.Height : m_sheet.DefaultRowHeight;
			return Math.Max(4, (int)Math.Round(dPoints * m_fPointScale));
		}

		/// <summary>
		/// セルを描く範囲（見出しとスクロールバーとシート見出しを除く）
		/// </summary>
		private Rectangle DataArea
		{
			get
			{
				// The cell area lies right of the row numbers, below the column letters, left of
				// the vertical scroll bar and above the tab strip.
				return new Rectangle(m_nRowHeaderWidth, m_nHeaderHeight,
					Math.Max(0, ClientSize.Width - m_vScroll.Width - m_nRowHeaderWidth),
					Math.Max(0, ClientSize.Height - m_nTabHeight - m_nHeaderHeight));
			}
		}

		/// <summary>
		/// シート見出しを並べる範囲（左下）
		/// </summary>
		private Rectangle TabArea
		{
			get
			{
				int nWidth = 4;
				foreach (XSheet sheet in Sheets())
				{
					// The total starts at 4 px: PaintTabs and ClickTab start the first tab 2 px
					// in, and the rest is margin.
					nWidth += TabWidth(sheet);
				}
				// Tabs get at most half the width; the horizontal scroll bar takes the rest.
				return new Rectangle(0, ClientSize.Height - m_nTabHeight, Math.Min(nWidth, ClientSize.Width / 2), m_nTabHeight);
			}
		}

		private int TabWidth(XSheet sheet)
		{
			// Adds 16 px of padding around the sheet name.
			return TextRenderer.MeasureText(sheet.Name ?? "", m_baseFont, Size.Empty, TextFormatFlags.NoPadding).Width + 16;
		}

		private List<XSheet> Sheets()
		{
			lock (Sync)
			{
				// The list is copied under the lock, so callers can loop over it without holding
				// the lock.
				return m_workbook == null ? new List<XSheet>() : new List<XSheet>(m_workbook.Sheets);
			}
		}

		private void LayoutScrollBars()
		{
			int nTabsRight = TabArea.Right;
			// The vertical bar fills the right edge above the tab strip; the horizontal bar fills
			// the strip from the end of the tabs to the vertical bar.
			m_vScroll.SetBounds(ClientSize.Width - m_vScroll.Width, 0, m_vScroll.Width, Math.Max(0, ClientSize.Height - m_nTabHeight));
			m_hScroll.SetBounds(nTabsRight, ClientSize.Height - m_nTabHeight,
				Math.Max(0, ClientSize.Width - m_vScroll.Width - nTabsRight), m_nTabHeight);
		}

		/// <summary>
		/// スクロールバーの範囲を表示する行と列の数に合わせる
		/// </summary>
		private void UpdateScrollBars()
		{
			// With no sheet, count 0 and page 1 leave both bars disabled.
			int nRows = 0, nColumns = 0, nRowPage = 1, nColumnPage = 1;
			if (m_sheet != null)
			{
				lock (Sync)
				{
					// A page is what fits when the last row (column) is at the end, so the scroll
					// stops there.
					nRows = Math.Max(0, RowCount - FrozenRows);
					nColumns = Math.Max(0, m_nColumns - FrozenColumns);
					// Example: 100 rows, 1 frozen, 200 px free and 20 px rows. Counting back from
					// the last row gives a page of 10, so with 99 scrolling rows m_nTopRow stops
					// at 89.
					nRowPage = Math.Max(1, Fit(RowHeight, RowCount - 1, FrozenRows - 1, RowSpace()));
					nColumnPage = Math.Max(1, Fit(ColumnWidth, m_nColumns - 1, FrozenColumns - 1, ColumnSpace()));
				}
				// The top row is clamped after a resize or filter too, so the view never scrolls
				// past the last page or below zero.
				m_nTopRow = Math.Max(0, Math.Min(m_nTopRow, nRows - nRowPage));
				m_nLeftColumn = Math.Max(0, Math.Min(m_nLeftColumn, nColumns - nColumnPage));
			}
			m_IsSettingScroll = true;
			try
			{
				SetScroll(m_vScroll, nRows, nRowPage, m_nTopRow);
				SetScroll(m_hScroll, nColumns, nColumnPage, m_nLeftColumn);
			}
			finally
			{
				m_IsSettingScroll = false;
			}
		}

		private static void SetScroll(ScrollBar bar, int nCount, int nPage, int nValue)
		{
			// The largest value a scroll bar reaches is Maximum - LargeChange + 1, so the last page
			// ends at the last row.
			bar.Enabled = nCount > nPage;
			// Example: 99 rows with a page of 10 give Maximum 98 and LargeChange 10; the bar stops
			// at 89, and it is disabled when all rows fit.
			bar.Minimum = 0;
			bar.Maximum = Math.Max(0, nCount - 1);
			bar.LargeChange = nPage;
			bar.SmallChange = 1;
			// Clamped because setting Value outside Minimum to Maximum throws
			// ArgumentOutOfRangeException.
			bar.Value = Math.Max(0, Math.Min(nValue, bar.Maximum));
		}

		private void Scrolled(bool IsVertical)
		{
			if (m_IsSettingScroll)
			{
				return;
			}
			if (IsVertical)
			{
				m_nTopRow = m_vScroll.Value;
			}
			else
			{
				m_nLeftColumn = m_hScroll.Value;
			}
			// Runs again so the new position is clamped and the bars match it.
			UpdateScrollBars();
			Invalidate();
		}

		/// <summary>
		/// nFrom から nEnd の手前まで（nEnd が小さければ逆向きに）並べて nSpace に入る数
		/// </summary>
		private static int Fit(Func<int, int> size, int nFrom, int nEnd, int nSpace)
		{
			// nEnd is excluded. Example: sizes 20, 20, 30 and space 50 leave 30, then 10, then
			// -20, so the result is 2. When nFrom equals nEnd or the first item does not fit, the
			// result is 0, and callers raise it to 1.
			int nStep = nEnd > nFrom ? 1 : -1;
			int nCount = 0;
			for (int i = nFrom; i != nEnd; i += nStep)
			{
				nSpace -= size(i);
				if (nSpace < 0)
				{
					break;
				}
				nCount++;
			}
			return nCount;
		}

		/// <summary>
		/// スクロールする行に使える高さ（固定した行を除く。ロックの中で呼ぶ）
		/// </summary>
		private int RowSpace()
		{
			// Can be negative when the frozen rows are taller than the area; Fit then counts 0
			// rows.
			int nHeight = DataArea.Height;
			for (int nRow = 0; nRow < FrozenRows; nRow++)
			{
				nHeight -= RowHeight(nRow);
			}
			return nHeight;
		}

		private int ColumnSpace()
		{
			int nWidth = DataArea.Width;
			for (int nColumn = 0; nColumn < FrozenColumns; nColumn++)
			{
				nWidth -= ColumnWidth(nColumn);
			}
			return nWidth;
		}

		/// <summary>
		/// 見えている行（固定した行、続いてスクロール位置からの行）。値のある範囲の先も、
		/// 空の行と列で表示の端まで埋める（フィルタ中の行は除く）
		/// </summary>
		private List<Span> VisibleRows()
		{
			List<Span> spans = new List<Span>();
			Rectangle area = DataArea;
			int y = area.Top;
			// Without a filter, the loop runs to the sheet's row limit so empty rows fill the area
			// past the used range; with a filter it stops at the last kept row.
			int nEnd = m_rowMap != null ? RowCount : XSheet.MAX_ROWS;
			// After the last frozen row the loop jumps to the scroll position. Example: 2 frozen
			// rows and m_nTopRow 5 give rows 0, 1, 7, 8 and so on.
			for (int nRow = 0; nRow < nEnd && y < area.Bottom; nRow = (nRow == FrozenRows - 1) ? FrozenRows + m_nTopRow : nRow + 1)
			{
				if (nRow == 0 && FrozenRows == 0)
				{
					// With no frozen rows, nothing triggers the jump, so the first pass starts at
					// the scroll position itself.
					nRow = m_nTopRow;
				}
				int nHeight = RowHeight(nRow);
				spans.Add(new Span { Index = nRow, Start = y, Size = nHeight, IsFrozen = nRow < FrozenRows });
				y += nHeight;
			}
			return spans;
		}

		private List<Span> VisibleColumns()
		{
			List<Span> spans = new List<Span>();
			Rectangle area = DataArea;
			int x = area.Left;
			// Columns are never filtered, so the loop always runs to the sheet's column limit and
			// empty columns fill the width.
			for (int nColumn = 0; nColumn < XSheet.MAX_COLUMNS && x < area.Right; nColumn = (nColumn == FrozenColumns - 1) ? FrozenColumns + m_nLeftColumn : nColumn + 1)
			{
				if (nColumn == 0 && FrozenColumns == 0)
				{
					nColumn = m_nLeftColumn;
				}
				int nWidth = ColumnWidth(nColumn);
				spans.Add(new Span { Index = nColumn, Start = x, Size = nWidth, IsFrozen = nColumn < FrozenColumns });
				x += nWidth;
			}
			return spans;
		}

		//------------------------------
		// 書式と表示する文字
		//------------------------------

		/// <summary>
		/// スタイルの描き方（ロックの中で呼ぶ）
		/// </summary>
		private Look LookOf(int nStyle)
		{
			Look look;
			if (m_looks.TryGetValue(nStyle, out look))
			{
				return look;
			}
			XStyles styles = m_workbook.Styles;
			// Takes the style's font, fill, alignment, format and border, with colours looked up
			// through the workbook's colour table.
			XStyleChange facets = styles.Facets(nStyle, m_workbook.Colors);
			look = new Look
			{
				Font = CellFont(facets.Bold == true, facets.Underline == true, facets.FontSize ?? 11),
				Fore = facets.FontColor ?? ForeColor,
				Fill = facets.FillColor,
				Align = facets.HorizontalAlignment,
				NumberFormat = facets.NumberFormat,
				IsDate = styles.IsDateFormat(nStyle),
				BorderWidth = facets.BorderBottom == "thick" ? 3 : facets.BorderBottom == "medium" ? 2 : string.IsNullOrEmpty(facets.BorderBottom) ? 0 : 1,
				BorderColor = facets.BorderBottomColor ?? ForeColor
			};
			m_looks.Add(nStyle, look);
			return look;
		}

		private Font CellFont(bool IsBold, bool IsUnderline, double dSize)
		{
			// Sizes are rounded to half points, so a sheet makes only a few fonts.
			float fSize = (float)Math.Round(Font.SizeInPoints * m_fZoom * dSize / 11.0 * 2) / 2f;
			// Example: a 9 pt control font at 125% zoom with an 11 pt cell gives 11.25 pt; doubled
			// that is 22.5, which Math.Round sends to the even 22, so the font is 11 pt.
			string strKey = IsBold + "|" + IsUnderline + "|" + fSize.ToString(CultureInfo.InvariantCulture);
			Font font;
			if (!m_cellFonts.TryGetValue(strKey, out font))
			{
				FontStyle style = (IsBold ? FontStyle.Bold : FontStyle.Regular) | (IsUnderline ? FontStyle.Underline : FontStyle.Regular);
				font = new Font(Font.FontFamily, Math.Max(1f, fSize), style, GraphicsUnit.Point);
				m_cellFonts.Add(strKey, font);
			}
			return font;
		}

		/// <summary>
		/// セルに表示する文字（ロックの中で呼ぶ）
		/// </summary>
		private string CellText(int nRow, int nColumn)
		{
			// Empty cells give "", which is also the blank key the filters use.
			object value = m_sheet.GetValue(nRow, nColumn);
			return value == null ? "" : TextOf(value, LookOf(m_sheet.GetStyle(nRow, nColumn)));
		}

		private static string TextOf(object value, Look look)
		{
			if (value is string)
			{
				// Line breaks become spaces, so a cell always shows one line.
				return ((string)value).Replace("\r\n", " ").Replace('\n', ' ');
			}
			if (value is bool)
			{
				return (bool)value ? "TRUE" : "FALSE";
			}
			if (value is double && look.IsDate)
			{
				double d = (double)value;
				// DateTime.FromOADate throws outside this range, so an out-of-range value stays a
				// number.
				value = (d > -657435 && d < 2958466) ? (object)DateTime.FromOADate(d) : d;
			}
			if (value is DateTime)
			{
				// The format from DateFormat escapes its separators, so the date reads the same in
				// every culture.
				return ((DateTime)value).ToString(DateFormat(look.NumberFormat), CultureInfo.InvariantCulture);
			}
			if (value is double)
			{
				string strFormat = look.NumberFormat;
				// "General", text "@" and formats .NET rejects all fall back to G15, which shows,
				// for example, 0.1 + 0.2 as 0.3.
				if (strFormat != null && strFormat != "General" && strFormat != "@")
				{
					try
					{
						// Excel's number codes such as "#,##0" and "0.00%" read the same in .NET.
						return ((double)value).ToString(strFormat, CultureInfo.CurrentCulture);
					}
					catch (FormatException)
					{
					}
				}
				return ((double)value).ToString("G15", CultureInfo.CurrentCulture);
			}
			XFormula formula = value as XFormula;
			if (formula != null)
			{
				// A formula has no stored result; a link shows its text, anything else the formula.
				string strLocation, strFriendly;
				// ParseHyperlink returns the friendly text of a link formula in strFriendly.
				return XFormula.ParseHyperlink(formula.Text, out strLocation, out strFriendly) ? strFriendly : formula.ToString();
			}
			return value.ToString();
		}

		/// <summary>
		/// Excel の日付の表示形式を .NET の書式にする（"yyyy/mm/dd hh:mm" → "yyyy/MM/dd HH:mm"）
		/// </summary>
		private static string DateFormat(string strCode)
		{
			// With no code or "General", a date shows with both date and time.
			if (string.IsNullOrEmpty(strCode) || strCode == "General")
			{
				strCode = "yyyy/mm/dd hh:mm:ss";
			}
			StringBuilder sb = new StringBuilder();
			// True once an hour has been seen, so a following "m" means minutes. The "m" branch
			// leaves it as it is, so it lasts through "hh:mm".
			bool IsAfterHour = false;
			for (int i = 0; i < strCode.Length; i++)
			{
				char ch = char.ToLowerInvariant(strCode[i]);
				if (ch == 'm')
				{
					// "m" after an hour or before seconds is minutes, otherwise the month.
					int nNext = strCode.IndexOfAny(new[] { 's', 'S', 'y', 'Y', 'd', 'D' }, i);
					// Example: in "yyyy/mm/dd hh:mm:ss", the first "mm" is followed by "d", so it
					// becomes MM. The second comes after "hh", so it becomes mm, giving
					// "yyyy/MM/dd HH:mm:ss".
					sb.Append(IsAfterHour || (nNext >= 0 && char.ToLowerInvariant(strCode[nNext]) == 's') ? 'm' : 'M');
				}
				else if (ch == 'h' || ch == 'y' || ch == 'd' || ch == 's')
				{
					// "h" sets the flag and "s" keeps it, so "hh:mm:ss" stays in time; "y" or "d"
					// clear it.
					IsAfterHour = ch == 'h' || (IsAfterHour && ch == 's');
					// "h" becomes 24-hour "H"; "y", "d" and "s" mean the same in .NET in lower
					// case.
					sb.Append(ch == 'h' ? 'H' : ch);
				}
				else if (ch == '[')
				{
					// [$-411], [Red] and the like
					int nEnd = strCode.IndexOf(']', i);
					// Skips to the closing bracket, and the loop steps past it; an unclosed
					// bracket drops the rest of the code.
					i = nEnd < 0 ? strCode.Length : nEnd;
				}
				else if (!char.IsLetterOrDigit(ch) && ch != '"' && ch != '\\')
				{
					// Punctuation is escaped so .NET writes it as it is. Other letters, digits,
					// quotes and backslashes are dropped, so parts such as AM/PM markers do not
					// appear.
					sb.Append('\\').Append(strCode[i]);
				}
			}
			// If every character was dropped, the date falls back to year, month and day.
			return sb.Length == 0 ? "yyyy/MM/dd" : sb.ToString();
		}

		//------------------------------
		// 描画
		//------------------------------

		protected override void OnPaint(PaintEventArgs e)
		{
			// The sheet is painted under the lock; the tabs are painted after it, since Sheets()
			// takes the lock itself.
			Graphics g = e.Graphics;
			g.Clear(BackColor);
			if (m_sheet != null)
			{
				lock (Sync)
				{
					PaintSheet(g);
				}
			}
			PaintTabs(g);
		}

		private void PaintSheet(Graphics g)
		{
			Rectangle area = DataArea;
			List<Span> rows = VisibleRows();
			List<Span> columns = VisibleColumns();
			// Each visible cell's value, text and look are read once here. The text pass and the
			// overflow check reuse them without reading the sheet again.
			object[,] values = new object[rows.Count, columns.Count];
			string[,] texts = new string[rows.Count, columns.Count];
			Look[,] looks = new Look[rows.Count, columns.Count];

			// 塗りつぶし・枠線・下罫線
			g.SetClip(area);
			// Each cell draws only its right and bottom lines, so neighbours share one light grid
			// line.
			using (Pen grid = new Pen(Color.FromArgb(218, 220, 224)))
			{
				for (int r = 0; r < rows.Count; r++)
				{
					int nRow = SheetRow(rows[r].Index);
					for (int c = 0; c < columns.Count; c++)
					{
						Look look = LookOf(m_sheet.GetStyle(nRow, columns[c].Index));
						object value = m_sheet.GetValue(nRow, columns[c].Index);
						looks[r, c] = look;
						values[r, c] = value;
						// Null text marks an empty cell that overflowing text may cross. An empty
						// string value gives "", which draws nothing but still blocks overflow.
						texts[r, c] = value == null ? null : TextOf(value, look);
						Rectangle cell = new Rectangle(columns[c].Start, rows[r].Start, columns[c].Size, rows[r].Size);
						if (look.Fill.HasValue)
						{
							using (SolidBrush fill = new SolidBrush(look.Fill.Value))
							{
								g.FillRectangle(fill, cell);
							}
						}
						g.DrawLine(grid, cell.Right - 1, cell.Top, cell.Right - 1, cell.Bottom - 1);
						g.DrawLine(grid, cell.Left, cell.Bottom - 1, cell.Right - 1, cell.Bottom - 1);
						if (look.BorderWidth > 0)
						{
							using (SolidBrush border = new SolidBrush(look.BorderColor))
							{
								// The bottom border is filled inside the cell's last pixel rows,
								// over the grid line, with no effect on row height.
								g.FillRectangle(border, cell.Left, cell.Bottom - look.BorderWidth, cell.Width, look.BorderWidth);
							}
						}
					}
				}
			}

			// 選択範囲
			Rectangle selection = Rectangle.Empty;
			// Selected visible cells are joined into one rectangle so the tint is drawn once;
			// IsSelected compares display rows.
			foreach (Span row in rows)
			{
				foreach (Span column in columns)
				{
					if (IsSelected(row.Index, column.Index))
					{
						Rectangle cell = new Rectangle(column.Start, row.Start, column.Size, row.Size);
						selection = selection.IsEmpty ? cell : Rectangle.Union(selection, cell);
					}
				}
			}
			if (!selection.IsEmpty)
			{
				// An alpha of 48 tints the cells while fills and text stay visible.
				using (SolidBrush tint = new SolidBrush(Color.FromArgb(48, SystemColors.Highlight)))
				{
					g.FillRectangle(tint, selection);
				}
			}
			g.ResetClip();

			// 見出しの背景と線
			Rectangle header = new Rectangle(0, 0, area.Right, m_nHeaderHeight);
			// Row numbers use the same vertical band as the cells.
			Rectangle rowHeader = new Rectangle(0, area.Top, m_nRowHeaderWidth, area.Height);
			g.FillRectangle(SystemBrushes.Control, header);
			g.FillRectangle(SystemBrushes.Control, rowHeader);
			List<Rectangle> filterButtons = new List<Rectangle>();
			List<bool> filterOn = new List<bool>();
			XRange filter = m_sheet.AutoFilter;
			// -1 when there is no filter. While filtering, rows below this display row get their
			// numbers in the highlight colour.
			int nFilterRow = filter != null ? DisplayRow(filter.Row1) : -1;
			foreach (Span column in columns)
			{
				g.DrawLine(SystemPens.ControlDark, column.Start + column.Size - 1, 0, column.Start + column.Size - 1, m_nHeaderHeight - 1);
			}
			for (int r = 0; r < rows.Count; r++)
			{
				g.DrawLine(SystemPens.ControlDark, 0, rows[r].Start + rows[r].Size - 1, m_nRowHeaderWidth - 1, rows[r].Start + rows[r].Size - 1);
				// Filter buttons go only on the AutoFilter header row, compared as a sheet row.
				if (filter == null || SheetRow(rows[r].Index) != filter.Row1)
				{
					continue;
				}
				foreach (Span column in columns)
				{
					// Columns 8 px or narrower get no button; IsFilterButton uses the same test,
					// so clicks match what is drawn.
					if (column.Index >= filter.Column1 && column.Index <= filter.Column2 && column.Size > 8)
					{
						filterButtons.Add(FilterButton(rows[r], column));
						// Records whether this column has a filter; its arrow is then drawn in the
						// highlight colour.
						filterOn.Add(m_filters.ContainsKey(column.Index));
					}
				}
			}
			g.DrawLine(SystemPens.ControlDark, 0, m_nHeaderHeight - 1, area.Right, m_nHeaderHeight - 1);
			g.DrawLine(SystemPens.ControlDark, m_nRowHeaderWidth - 1, 0, m_nRowHeaderWidth - 1, area.Bottom);
			g.SetClip(area);
			for (int i = 0; i < filterButtons.Count; i++)
			{
				Rectangle button = filterButtons[i];
				g.FillRectangle(SystemBrushes.Control, button);
				g.DrawRectangle(SystemPens.ControlDark, button.Left, button.Top, button.Width - 1, button.Height - 1);
				int cx = button.Left + button.Width / 2, cy = button.Top + button.Height / 2;
				g.FillPolygon(filterOn[i] ? SystemBrushes.Highlight : SystemBrushes.ControlText,
					new[] { new Point(cx - 4, cy - 2), new Point(cx + 4, cy - 2), new Point(cx, cy + 3) });
			}
			g.ResetClip();

			// 文字（セル、見出し）
			using (GdiText text = new GdiText(g, m_hfonts))
			{
				// Cell text is drawn after fills, borders and selection, so it lies on top of
				// them.
				for (int r = 0; r < rows.Count; r++)
				{
					for (int c = 0; c < columns.Count; c++)
					{
						if (!string.IsNullOrEmpty(texts[r, c]))
						{
							PaintCellText(text, rows, columns, values, texts, looks[r, c], r, c, area);
						}
					}
				}
				foreach (Span column in columns)
				{
					Rectangle cell = new Rectangle(column.Start, 0, column.Size, m_nHeaderHeight);
					// Column letters come from XlsxRef.Column and are clipped to the header band,
					// so a part-visible column shows part of its letter.
					text.Draw(XlsxRef.Column(column.Index), m_baseFont, cell, Rectangle.Intersect(cell, header), SystemColors.ControlText,
						TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
				}
				foreach (Span row in rows)
				{
					Rectangle cell = new Rectangle(0, row.Start, m_nRowHeaderWidth - 4, row.Size);
					// The real sheet row number is shown (1-based), so filtered rows show gaps in
					// the numbering.
					text.Draw((SheetRow(row.Index) + 1).ToString(CultureInfo.InvariantCulture), m_baseFont, cell,
						Rectangle.Intersect(cell, rowHeader), m_rowMap != null && row.Index > nFilterRow ? SystemColors.Highlight : SystemColors.ControlText,
						TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
				}
			}

			// アクティブセルと固定の境目
			g.SetClip(area);
			foreach (Span row in rows)
			{
				foreach (Span column in columns)
				{
					// The active frame appears only when the active cell is among the visible
					// spans.
					if (row.Index == m_nActiveRow && column.Index == m_nActiveColumn)
					{
						using (Pen active = new Pen(SystemColors.Highlight, 2))
						{
							g.DrawRectangle(active, column.Start, row.Start, column.Size - 1, row.Size - 1);
						}
					}
				}
			}
			// The frozen line sits on the last frozen row's bottom edge, and is drawn only if that
			// row is on screen.
			if (FrozenRows > 0 && rows.Count >= FrozenRows)
			{
				int y = rows[FrozenRows - 1].Start + rows[FrozenRows - 1].Size - 1;
				g.DrawLine(SystemPens.ControlDarkDark, area.Left, y, area.Right, y);
			}
			if (FrozenColumns > 0 && columns.Count >= FrozenColumns)
			{
				int x = columns[FrozenColumns - 1].Start + columns[FrozenColumns - 1].Size - 1;
				g.DrawLine(SystemPens.ControlDarkDark, x, area.Top, x, area.Bottom);
			}
			g.ResetClip();
		}

		/// <summary>
		/// セルの文字を描く。左寄せの文字は右の空いたセルにはみ出して描く
		/// </summary>
		private static void PaintCellText(GdiText text, List<Span> rows, List<Span> columns, object[,] values, string[,] texts, Look look,
			int r, int c, Rectangle area)
		{
			object value = values[r, c];
			string strAlign = look.Align;
			// "general" or no alignment follows the value type. Only left-aligned text can spill
			// into neighbouring cells.
			if (strAlign == null || strAlign == "general")
			{
				// Like Excel: numbers and dates to the right, TRUE / FALSE centred, text to the left.
				strAlign = (value is double || value is DateTime) ? "right" : value is bool ? "center" : "left";
			}
			// The text area is inset 2 px on each side; clip is the full cell and can grow for
			// overflow.
			Rectangle cell = new Rectangle(columns[c].Start + 2, rows[r].Start, Math.Max(0, columns[c].Size - 4), rows[r].Size);
			Rectangle clip = new Rectangle(columns[c].Start, rows[r].Start, columns[c].Size, rows[r].Size);
			TextFormatFlags flags = TextFormatFlags.VerticalCenter;
			if (strAlign == "right")
			{
				flags |= TextFormatFlags.Right;
			}
			else if (strAlign == "center")
			{
				flags |= TextFormatFlags.HorizontalCenter;
			}
			else
			{
				// Example: text needing 150 px in a 60 px area is 90 short. An empty 64 px
				// neighbour leaves 26, a second leaves -38, and the loop stops. It also stops at a
				// non-empty cell, at a frozen boundary, or at the last visible column.
				int nNeed = text.MeasureWidth(texts[r, c], look.Font) - cell.Width;
				for (int k = c + 1; nNeed > 0 && k < columns.Count && columns[k].IsFrozen == columns[c].IsFrozen && texts[r, k] == null; k++)
				{
					clip.Width += columns[k].Size;
					nNeed -= columns[k].Size;
				}
				// The layout rectangle is widened to the grown clip, so left-aligned text runs on
				// into the empty cells.
				cell.Width = clip.Right - cell.Left;
			}
			// The clip is cut to the data area, so overflow never draws over the headers or the
			// scroll bar.
			text.Draw(texts[r, c], look.Font, cell, Rectangle.Intersect(clip, area), look.Fore, flags);
		}

		private void PaintTabs(Graphics g)
		{
			Rectangle tabs = TabArea;
			// The strip is filled across the full width, including under the horizontal scroll
			// bar.
			g.FillRectangle(SystemBrushes.Control, 0, tabs.Top, ClientSize.Width, tabs.Height);
			int x = tabs.Left + 2;
			List<XSheet> sheets = Sheets();
			using (GdiText text = new GdiText(g, m_hfonts))
			{
				foreach (XSheet sheet in sheets)
				{
					Rectangle tab = new Rectangle(x, tabs.Top, TabWidth(sheet), tabs.Height - 2);
					bool IsActive = sheet == m_sheet;
					text.Release();
					g.FillRectangle(IsActive ? SystemBrushes.Window : SystemBrushes.ControlLight, tab);
					g.DrawRectangle(SystemPens.ControlDark, tab.Left, tab.Top - 1, tab.Width - 1, tab.Height);
					text.Draw(sheet.Name ?? "", m_baseFont, tab, Rectangle.Intersect(tab, tabs),
						IsActive ? SystemColors.WindowText : SystemColors.ControlText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
					x += tab.Width;
				}
			}
		}

		private Rectangle FilterButton(Span row, Span column)
		{
			// The button is a square of the font height (at least 12 px, at most the row height
			// minus 2), 2 px from the column's right edge and centred vertically.
			int nSize = Math.Min(row.Size - 2, Math.Max(12, m_baseFont.Height));
			return new Rectangle(column.Start + column.Size - nSize - 2, row.Start + (row.Size - nSize) / 2, nSize, nSize);
		}

		//------------------------------
		// 選択と移動
		//------------------------------

		private bool IsSelected(int nRow, int nColumn)
		{
			// A rectangle between the active cell and the anchor in display rows and columns, with
			// either corner first.
			return nRow >= Math.Min(m_nActiveRow, m_nAnchorRow) && nRow <= Math.Max(m_nActiveRow, m_nAnchorRow) &&
				nColumn >= Math.Min(m_nActiveColumn, m_nAnchorColumn) && nColumn <= Math.Max(m_nActiveColumn, m_nAnchorColumn);
		}

		/// <summary>
		/// アクティブセルを移す（IsExtend は選択範囲を広げる）
		/// </summary>
		private void MoveTo(int nRow, int nColumn, bool IsExtend)
		{
			if (m_sheet == null)
			{
				return;
			}
			// The target is clamped to the rows and columns there are, so moves past the edges
			// stop at the last cell.
			nRow = Math.Max(0, Math.Min(RowCount - 1, nRow));
			nColumn = Math.Max(0, Math.Min(m_nColumns - 1, nColumn));
			// Example: with A1:C3 selected and C3 active, clicking C3 again leaves the active cell
			// in place, but the anchor moves from A1, so the selection counts as changed.
			bool IsChanged = nRow != m_nActiveRow || nColumn != m_nActiveColumn || (!IsExtend && (m_nAnchorRow != nRow || m_nAnchorColumn != nColumn));
			m_nActiveRow = nRow;
			m_nActiveColumn = nColumn;
			if (!IsExtend)
			{
				m_nAnchorRow = nRow;
				m_nAnchorColumn = nColumn;
			}
			// The view scrolls before repainting, so the new active cell is on screen.
			EnsureVisible(nRow, nColumn);
			Invalidate();
			if (IsChanged)
			{
				RaiseSelectionChanged();
			}
		}

		/// <summary>
		/// セルが見えるようにスクロールする
		/// </summary>
		private void EnsureVisible(int nRow, int nColumn)
		{
			lock (Sync)
			{
				// Scrolled back to the cell, or forward until it is the last one that fits.
				if (nRow >= FrozenRows)
				{
					// Example: row 50, 1 frozen row, 200 px free and 20 px rows. Counting back
					// gives 10 rows, so nFirst is 41. From m_nTopRow 0 the top becomes 40 and rows
					// 41 to 50 show; from 60 it becomes 49 and row 50 is at the top.
					int nFirst = nRow + 1 - Math.Max(1, Fit(RowHeight, nRow, FrozenRows - 1, RowSpace()));
					m_nTopRow = Math.Max(Math.Min(m_nTopRow, nRow - FrozenRows), nFirst - FrozenRows);
				}
				if (nColumn >= FrozenColumns)
				{
					int nFirst = nColumn + 1 - Math.Max(1, Fit(ColumnWidth, nColumn, FrozenColumns - 1, ColumnSpace()));
					m_nLeftColumn = Math.Max(Math.Min(m_nLeftColumn, nColumn - FrozenColumns), nFirst - FrozenColumns);
				}
			}
			UpdateScrollBars();
		}

		private void RaiseSelectionChanged()
		{
			if (SelectionChanged != null)
			{
				SelectionChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// すべてのセルを選ぶ（アクティブセルは左上）
		/// </summary>
		private void SelectAll()
		{
			if (m_sheet == null)
			{
				return;
			}
			// The anchor goes to the far corner and the active cell to the top left, so the view
			// scrolls back to the start.
			m_nAnchorRow = RowCount - 1;
			m_nAnchorColumn = m_nColumns - 1;
			m_nActiveRow = 0;
			m_nActiveColumn = 0;
			EnsureVisible(0, 0);
			Invalidate();
			RaiseSelectionChanged();
		}

		/// <summary>
		/// 選択範囲の文字をタブ区切りでクリップボードにコピーする
		/// </summary>
		private void CopySelection()
		{
			if (m_sheet == null)
			{
				return;
			}
			int nRow1 = Math.Min(m_nActiveRow, m_nAnchorRow), nRow2 = Math.Max(m_nActiveRow, m_nAnchorRow);
			int nColumn1 = Math.Min(m_nActiveColumn, m_nAnchorColumn), nColumn2 = Math.Max(m_nActiveColumn, m_nAnchorColumn);
			// Multiplied as long so a huge selection cannot overflow int. Example: 2000 rows by
			// 600 columns is 1,200,000 cells, which is refused.
			if ((long)(nRow2 - nRow1 + 1) * (nColumn2 - nColumn1 + 1) > COPY_MAX_CELLS)
			{
				MessageBox.Show(this, Msg(10371), "", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			StringBuilder sb = new StringBuilder();
			lock (Sync)
			{
				for (int nRow = nRow1; nRow <= nRow2; nRow++)
				{
					for (int nColumn = nColumn1; nColumn <= nColumn2; nColumn++)
					{
						if (nColumn > nColumn1)
						{
							sb.Append('\t');
						}
						// Display rows map to sheet rows, so rows hidden by a filter are left out,
						// and each cell's text is what is shown.
						sb.Append(CellText(SheetRow(nRow), nColumn));
					}
					sb.Append("\r\n");
				}
			}
			try
			{
				Clipboard.SetText(sb.ToString());
			}
			catch (System.Runtime.InteropServices.ExternalException)
			{
				// The clipboard is held by another program; the copy is simply not made.
			}
		}

		/// <summary>
		/// 表示位置 → 表示行と列。セルの上でなければ false
		/// </summary>
		private bool HitCell(Point pt, out int nRow, out int nColumn, bool IsClamp)
		{
			// Gives display rows. The loops keep the last span that contains the point.
			nRow = -1;
			nColumn = -1;
			if (m_sheet == null)
			{
				return false;
			}
			Rectangle area = DataArea;
			if (IsClamp)
			{
				// Clamping while dragging makes a pointer outside the grid pick an edge cell;
				// MoveTo then scrolls toward it.
				pt = new Point(Math.Max(area.Left, Math.Min(area.Right - 1, pt.X)), Math.Max(area.Top, Math.Min(area.Bottom - 1, pt.Y)));
			}
			lock (Sync)
			{
				foreach (Span row in VisibleRows())
				{
					if (pt.Y >= row.Start && pt.Y < row.Start + row.Size)
					{
						nRow = row.Index;
					}
				}
				foreach (Span column in VisibleColumns())
				{
					if (pt.X >= column.Start && pt.X < column.Start + column.Size)
					{
						nColumn = column.Index;
					}
				}
			}
			// Points over the headers lie outside the area and are not cells, even when a span
			// contains them.
			return nRow >= 0 && nColumn >= 0 && area.Contains(pt);
		}

		//------------------------------
		// マウスとキー
		//------------------------------

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// Takes focus so keys come here after a click.
			Focus();
			if (TabArea.Contains(e.Location))
			{
				// The tabs are checked first, since they lie outside the cell area.
				ClickTab(e.X);
				return;
			}
			int nRow, nColumn;
			if (!HitCell(e.Location, out nRow, out nColumn, false))
			{
				return;
			}
			if (e.Button == MouseButtons.Left && IsFilterButton(e.Location, nRow, nColumn))
			{
				ShowFilter(nColumn);
				return;
			}
			if (e.Button == MouseButtons.Left)
			{
				// Shift extends from the anchor; the mouse is captured so the drag follows the
				// pointer outside the control.
				MoveTo(nRow, nColumn, (ModifierKeys & Keys.Shift) != 0);
				m_IsDragging = true;
				Capture = true;
			}
			else if (e.Button == MouseButtons.Right && !IsSelected(nRow, nColumn))
			{
				// A right click inside the selection keeps it, so the menu acts on all of it; a
				// click outside moves the selection there.
				MoveTo(nRow, nColumn, false);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			int nRow, nColumn;
			if (m_IsDragging)
			{
				if (HitCell(e.Location, out nRow, out nColumn, true))
				{
					MoveTo(nRow, nColumn, true);
				}
				return;
			}
			string strTip = null;
			if (CellToolTip != null && HitCell(e.Location, out nRow, out nColumn, false))
			{
				// The host receives the sheet row, not the display row.
				strTip = CellToolTip(m_sheet, SheetRow(nRow), nColumn);
			}
			// The tooltip is updated only when its text changes.
			if (strTip != m_strToolTip)
			{
				m_strToolTip = strTip;
				m_toolTip.SetToolTip(this, strTip);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (m_IsDragging)
			{
				m_IsDragging = false;
				Capture = false;
			}
			int nRow, nColumn;
			// The menu opens on mouse up, after mouse down has placed the selection.
			if (e.Button == MouseButtons.Right && HitCell(e.Location, out nRow, out nColumn, false))
			{
				ShowCellMenu(e.Location);
			}
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			int nRow, nColumn;
			if (e.Button == MouseButtons.Left && HitCell(e.Location, out nRow, out nColumn, false) && !IsFilterButton(e.Location, nRow, nColumn))
			{
				MoveTo(nRow, nColumn, false);
				RequestEditActiveCell();
			}
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			// 120 is one wheel notch. Example: a delta of -240 with 3 lines per notch moves down 6
			// rows. UpdateScrollBars clamps the far end; this line clamps at zero.
			int nSteps = e.Delta / 120;
			if ((ModifierKeys & Keys.Control) != 0)
			{
				StepZoom(nSteps);
				return;
			}
			int nLines = Math.Max(1, SystemInformation.MouseWheelScrollLines);
			if ((ModifierKeys & Keys.Shift) != 0)
			{
				m_nLeftColumn = Math.Max(0, m_nLeftColumn - nSteps * nLines);
			}
			else
			{
				m_nTopRow = Math.Max(0, m_nTopRow - nSteps * nLines);
			}
			UpdateScrollBars();
			Invalidate();
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// Arrows, paging keys and Enter are claimed here; otherwise the form would use them
			// for focus moves or default buttons.
			switch (keyData & Keys.KeyCode)
			{
				case Keys.Up:
				case Keys.Down:
				case Keys.Left:
				case Keys.Right:
				case Keys.Home:
				case Keys.End:
				case Keys.PageUp:
				case Keys.PageDown:
				case Keys.Enter:
					return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// The host's handler runs first and may take the key.
			base.OnKeyDown(e);
			if (e.Handled || m_sheet == null)
			{
				return;
			}
			bool IsShift = e.Shift;
			int nPage;
			lock (Sync)
			{
				// A page is the number of rows that fit from the current top down, so PageDown
				// moves about one screen.
				nPage = Math.Max(1, Fit(RowHeight, FrozenRows + m_nTopRow, RowCount, RowSpace()));
			}
			e.Handled = true;
			switch (e.KeyCode)
			{
				case Keys.Up: MoveTo(e.Control ? 0 : m_nActiveRow - 1, m_nActiveColumn, IsShift); break;
				case Keys.Down: MoveTo(e.Control ? RowCount - 1 : m_nActiveRow + 1, m_nActiveColumn, IsShift); break;
				// Enter moves one row, up with Shift, and always collapses the selection.
				case Keys.Enter: MoveTo(m_nActiveRow + (IsShift ? -1 : 1), m_nActiveColumn, false); break;
				case Keys.Left: MoveTo(m_nActiveRow, e.Control ? 0 : NextColumn(-1), IsShift); break;
				case Keys.Right: MoveTo(m_nActiveRow, e.Control ? m_nColumns - 1 : NextColumn(1), IsShift); break;
				case Keys.PageUp:
					if (e.Control)
					{
						StepSheet(-1);
					}
					else
					{
						MoveTo(m_nActiveRow - nPage, m_nActiveColumn, IsShift);
					}
					break;
				case Keys.PageDown:
					if (e.Control)
					{
						StepSheet(1);
					}
					else
					{
						MoveTo(m_nActiveRow + nPage, m_nActiveColumn, IsShift);
					}
					break;
				case Keys.Home: MoveTo(e.Control ? 0 : m_nActiveRow, 0, IsShift); break;
				case Keys.End: MoveTo(e.Control ? RowCount - 1 : m_nActiveRow, m_nColumns - 1, IsShift); break;
				case Keys.F2: RequestEditActiveCell(); break;
				case Keys.Apps: ShowCellMenu(ActiveCellPoint()); break;
				case Keys.F10:
					if (IsShift)
					{
						ShowCellMenu(ActiveCellPoint());
					}
					else
					{
						// Keys this control does not use stay unhandled for the host.
						e.Handled = false;
					}
					break;
				case Keys.C:
				case Keys.Insert:
					if (e.Control)
					{
						CopySelection();
					}
					else
					{
						e.Handled = false;
					}
					break;
				case Keys.A:
					if (e.Control)
					{
						SelectAll();
					}
					else
					{
						e.Handled = false;
					}
					break;
				default:
					e.Handled = false;
					break;
			}
		}

		/// <summary>
		/// 隣の見えている列（隠した列は飛ばす）
		/// </summary>
		private int NextColumn(int nStep)
		{
			int nColumn = m_nActiveColumn + nStep;
			lock (Sync)
			{
				// Hidden columns are skipped, but the walk stops at the first and last column.
				// Example: with column 3 hidden, Right from column 2 lands on 4.
				while (nColumn > 0 && nColumn < m_nColumns - 1 && ColumnWidth(nColumn) == 0)
				{
					nColumn += nStep;
				}
			}
			return nColumn;
		}

		private Point ActiveCellPoint()
		{
			lock (Sync)
			{
				foreach (Span row in VisibleRows())
				{
					foreach (Span column in VisibleColumns())
					{
						if (row.Index == m_nActiveRow && column.Index == m_nActiveColumn)
						{
							return new Point(column.Start + column.Size / 2, row.Start + row.Size / 2);
						}
					}
				}
			}
			// When the active cell is scrolled off, the menu opens at the top-left of the cells.
			return new Point(DataArea.Left, DataArea.Top);
		}

		/// <summary>
		/// Example: zoom 1.25 times 10 is 12.5, which Math.Round sends to 12; one step up gives
		/// 1.3.
		/// </summary>
		private void StepZoom(int nSteps)
		{
			// Steps of 10%, from the nearest step to the current zoom.
			SetZoom((float)((Math.Round(m_fZoom * 10) + nSteps) / 10.0));
		}

		//------------------------------
		// シート見出し・メニュー・フィルタ
		//------------------------------

		private void ClickTab(int x)
		{
			// The same 2 px start and tab widths as PaintTabs, so a click hits the tab drawn
			// there.
			int nLeft = TabArea.Left + 2;
			foreach (XSheet sheet in Sheets())
			{
				int nWidth = TabWidth(sheet);
				if (x >= nLeft && x < nLeft + nWidth)
				{
					if (sheet != m_sheet)
					{
						ShowSheet(sheet);
					}
					return;
				}
				nLeft += nWidth;
			}
		}

		private void StepSheet(int nStep)
		{
			List<XSheet> sheets = Sheets();
			// Ctrl+PageUp and Ctrl+PageDown stop at the first and last sheet.
			int nIndex = sheets.IndexOf(m_sheet) + nStep;
			if (nIndex >= 0 && nIndex < sheets.Count)
			{
				ShowSheet(sheets[nIndex]);
			}
		}

		/// <summary>
		/// セルの右クリックメニュー（コピー・すべて選択・拡大縮小と、呼び出し側の項目）
		/// </summary>
		private void ShowCellMenu(Point pt)
		{
			// The menu is rebuilt each time. The host's items are added before CellMenuOpening is
			// raised, so its handler can change them before the menu shows.
			m_menu.Items.Clear();
			ToolStripMenuItem copy = new ToolStripMenuItem(Msg(10400), null, (s, e) => CopySelection());
			copy.ShortcutKeyDisplayString = "Ctrl+C";
			ToolStripMenuItem all = new ToolStripMenuItem(Msg(10401), null, (s, e) => SelectAll());
			all.ShortcutKeyDisplayString = "Ctrl+A";
			m_menu.Items.Add(copy);
			m_menu.Items.Add(all);
			m_menu.Items.Add(new ToolStripSeparator());
			m_menu.Items.Add(new ToolStripMenuItem(Msg(10402), null, (s, e) => StepZoom(1)));
			m_menu.Items.Add(new ToolStripMenuItem(Msg(10403), null, (s, e) => StepZoom(-1)));
			m_menu.Items.Add(new ToolStripMenuItem(Msg(10404), null, (s, e) => SetZoom(1f)));
			if (CellMenuExtraItems != null && CellMenuExtraItems.Length > 0)
			{
				m_menu.Items.Add(new ToolStripSeparator());
				m_menu.Items.AddRange(CellMenuExtraItems);
			}
			if (CellMenuOpening != null)
			{
				CellMenuOpening(this, EventArgs.Empty);
			}
			m_menu.Show(this, pt);
		}

		private static string Msg(int n)
		{
			return FileAuthorityDesigner.Lib.Messages.Message(n);
		}

		private bool IsFilterButton(Point pt, int nRow, int nColumn)
		{
			XRange filter = m_sheet.AutoFilter;
			if (filter == null || SheetRow(nRow) != filter.Row1 || nColumn < filter.Column1 || nColumn > filter.Column2)
			{
				return false;
			}
			lock (Sync)
			{
				foreach (Span row in VisibleRows())
				{
					foreach (Span column in VisibleColumns())
					{
						if (row.Index == nRow && column.Index == nColumn)
						{
							return column.Size > 8 && FilterButton(row, column).Contains(pt);
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// オートフィルタの列の値を選ぶポップアップを開き、選んだ値の行だけを表示する
		/// </summary>
		private void ShowFilter(int nColumn)
		{
			XRange filter = m_sheet.AutoFilter;
			// Ordinal keys keep values that differ only in case apart; each key counts its rows.
			Dictionary<string, int> values = new Dictionary<string, int>(StringComparer.Ordinal);
			lock (Sync)
			{
				// The values offered are those of the rows the other columns' filters let through.
				for (int nRow = filter.Row1 + 1; nRow < m_nRows; nRow++)
				{
					// Rows run below the header to the end of the used range, so values of empty
					// rows past it are not offered.
					if (PassesFilters(nRow, nColumn))
					{
						// Trimmed, as PassesFilters trims, so a value with extra spaces matches
						// its entry; empty cells give the blank key.
						string strKey = CellText(nRow, nColumn).Trim();
						int nCount;
						values.TryGetValue(strKey, out nCount);
						values[strKey] = nCount + 1;
					}
				}
			}
			HashSet<string> current;
			m_filters.TryGetValue(nColumn, out current);
			using (XFilterPopup popup = new XFilterPopup(values, current, Msg(10372), BLANK_KEY))
			{
				popup.Location = new Point(MousePosition.X, MousePosition.Y + 8);
				if (popup.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				// The active cell is held as a sheet row before the map changes.
				int nActiveRow = SheetRow(m_nActiveRow);
				// A null selection removes this column's filter.
				if (popup.Selected == null)
				{
					m_filters.Remove(nColumn);
				}
				else
				{
					m_filters[nColumn] = popup.Selected;
				}
				lock (Sync)
				{
					ApplyFilters();
				}
				// The view returns to the top, and the active cell moves to its own row or the
				// next one shown; the selection collapses to that cell.
				m_nTopRow = 0;
				m_nActiveRow = m_nAnchorRow = DisplayRow(nActiveRow);
				m_nAnchorColumn = m_nActiveColumn;
				UpdateScrollBars();
				EnsureVisible(m_nActiveRow, m_nActiveColumn);
				Invalidate();
				RaiseSelectionChanged();
			}
		}

		/// <summary>
		/// フィルタに合う行だけの表示行を作る（ロックの中で呼ぶ）
		/// </summary>
		private void ApplyFilters()
		{
			// A null map means every row shows; that is the case when no column is filtered or the
			// sheet has no AutoFilter.
			m_rowMap = null;
			XRange filter = m_sheet.AutoFilter;
			if (m_filters.Count == 0 || filter == null)
			{
				return;
			}
			// Built in ascending sheet-row order, which SheetRow and DisplayRow rely on.
			List<int> map = new List<int>();
			for (int nRow = 0; nRow < m_nRows; nRow++)
			{
				// Rows down to the header always show; only the data rows below it are filtered.
				if (nRow <= filter.Row1 || PassesFilters(nRow, -1))
				{
					map.Add(nRow);
				}
			}
			m_rowMap = map;
		}

		private bool PassesFilters(int nRow, int nSkipColumn)
		{
			foreach (KeyValuePair<int, HashSet<string>> pair in m_filters)
			{
				// nSkipColumn -1 checks every filter. ShowFilter skips its own column, so the
				// popup lists values hidden only by that column's own filter.
				if (pair.Key != nSkipColumn && !pair.Value.Contains(CellText(nRow, pair.Key).Trim()))
				{
					return false;
				}
			}
			return true;
		}
	}
}
