/*
 * Modal popup for choosing which values of a column pass a filter. The constructor orders the
 * distinct values in culture order with blank last, seeds one checked flag per value from the
 * current filter, sizes the controls for the screen DPI and fills the list. The search box, the
 * select-all box and item clicks all read and write m_checked, and m_IsUpdating stops their events
 * from feeding back into each other. OK turns the checked values into Selected, where null means
 * every value passes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FileAuthorityDesigner.Xlsx
{
	/// <summary>
	/// 取り込み一覧のドロップダウンフィルタのポップアップ。<br/>
	/// 値のチェック一覧に加えて、値の部分一致検索テキストボックスと
	/// 「すべてを選択」を持つ。検索テキストボックスに文字がある場合、
	/// OK は表示中でチェック付きの値だけをフィルタにする<see cref="Selected"/>。
	/// </summary>
	internal sealed class XFilterPopup : Form
	{
		/// <summary>
		/// 値 1 件
		/// </summary>
		private sealed class Item
		{
			public readonly string Key;

			private readonly string m_strLabel;

			public Item(string strKey, string strLabel)
			{
				Key = strKey;
				m_strLabel = strLabel;
			}

			public override string ToString()
			{
				return m_strLabel;
			}
		}

		/// <summary>
		/// Distinct values in display order, with the blank key last when present.
		/// </summary>
		private readonly List<string> m_values;
		private readonly string m_strBlankLabel;
		private readonly string m_strBlankKey;
		/// <summary>
		/// True while code changes checks itself, so the handlers skip their own propagation.
		/// </summary>
		private bool m_IsUpdating;
		private readonly TextBox m_textBoxSearch = new TextBox();
		private readonly CheckedListBox m_list = new CheckedListBox();
		private readonly CheckBox m_checkAll = new CheckBox();
		/// <summary>
		/// Check state per value, kept across searches because the list holds only the values that
		/// match.
		/// </summary>
		private readonly Dictionary<string, bool> m_checked = new Dictionary<string, bool>(StringComparer.Ordinal);

		/// <summary>
		/// フィルタの対象として選択された値。<br/>
		/// null のときフィルタなし（すべて表示）。
		/// </summary>
		public HashSet<string> Selected;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="values">列に含まれる値と件数（空白セルも含む）</param>
		/// <param name="current">現在のフィルタ値（null はフィルタなし）</param>
		/// <param name="strBlankLabel">空白の表示名</param>
		/// <param name="strBlankKey">空白の Key 値</param>
		public XFilterPopup(Dictionary<string, int> values, HashSet<string> current, string strBlankLabel, string strBlankKey)
		{
			m_strBlankLabel = strBlankLabel;
			m_strBlankKey = strBlankKey;
			m_values = new List<string>();
			foreach (string strKey in values.Keys)
			{
				// Blank is left out here so the sort cannot move it, and it is appended after
				// sorting.
				if (strKey != strBlankKey)
				{
					m_values.Add(strKey);
				}
			}
			// 現在のカルチャで並べ、同順位は序数で決める
			m_values.Sort((a, b) =>
			{
				int nCmp = string.Compare(a, b, StringComparison.CurrentCulture);
				// Distinct strings that the culture ranks equal fall back to ordinal order, so
				// their order does not depend on the dictionary's enumeration.
				return (nCmp != 0) ? nCmp : string.CompareOrdinal(a, b);
			});
			// 空白は最後に置く
			if (values.ContainsKey(strBlankKey))
			{
				m_values.Add(strBlankKey);
			}
			foreach (string strValue in m_values)
			{
				// With no current filter every value starts checked. Otherwise only values in
				// current start checked, and entries of current missing from values are ignored.
				m_checked[strValue] = (current == null) || current.Contains(strValue);
			}

			Text = "";
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			ControlBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			KeyPreview = true;
			Font = SystemFonts.MessageBoxFont;

			// 幅は DPI に合わせてここで決める
			int nMargin = 6;
			// At 144 DPI the scale is 1.5, which gives a width of 390 pixels.
			int nWidth = (int)Math.Round(260 * DeviceDpiScale());

			m_textBoxSearch.SetBounds(nMargin, nMargin, nWidth - nMargin * 2, m_textBoxSearch.PreferredHeight);
			m_textBoxSearch.TextChanged += (a, b) => FillList();

			m_checkAll.Text = FileAuthorityDesigner.Lib.Messages.Message(10373);	// すべてを選択
			m_checkAll.SetBounds(nMargin, m_textBoxSearch.Bottom + 4, nWidth - nMargin * 2, m_checkAll.PreferredSize.Height);
			m_checkAll.CheckedChanged += CheckAll_CheckedChanged;

			m_list.CheckOnClick = true;
			m_list.IntegralHeight = false;
			m_list.SetBounds(nMargin, m_checkAll.Bottom + 2, nWidth - nMargin * 2, (int)Math.Round(240 * DeviceDpiScale()));
			m_list.ItemCheck += List_ItemCheck;

			// DialogResult.None keeps OK from closing the form by itself, so only Ok_Click sets
			// OK, after its checks pass.
			Button buttonOk = new Button { Text = "OK", DialogResult = DialogResult.None };
			Button buttonCancel = new Button { Text = FileAuthorityDesigner.Lib.Messages.Message(10374) /* キャンセル */, DialogResult = DialogResult.Cancel };
			Button buttonClear = new Button { Text = FileAuthorityDesigner.Lib.Messages.Message(10375) /* クリア */ };
			// Three equal buttons share the width with four margins, so at 390 wide each is (390 -
			// 24) / 3 = 122.
			int nButtonWidth = (nWidth - nMargin * 4) / 3;
			int nButtonTop = m_list.Bottom + nMargin;
			buttonClear.SetBounds(nMargin, nButtonTop, nButtonWidth, buttonClear.PreferredSize.Height);
			buttonOk.SetBounds(nMargin * 2 + nButtonWidth, nButtonTop, nButtonWidth, buttonOk.PreferredSize.Height);
			buttonCancel.SetBounds(nMargin * 3 + nButtonWidth * 2, nButtonTop, nButtonWidth, buttonCancel.PreferredSize.Height);
			buttonOk.Click += Ok_Click;
			// Clear closes with Selected null, which means no filter, whatever is checked.
			buttonClear.Click += (a, b) =>
			{
				Selected = null;
				DialogResult = DialogResult.OK;
			};

			Controls.AddRange(new Control[] { m_textBoxSearch, m_checkAll, m_list, buttonClear, buttonOk, buttonCancel });
			AcceptButton = buttonOk;
			CancelButton = buttonCancel;
			ClientSize = new Size(nWidth, buttonOk.Bottom + nMargin);
			// The search box starts empty, so the first fill shows every value.
			FillList();
		}

		/// <summary>
		/// DPI 倍率（100% 表示のときは 1.0）
		/// </summary>
		private float DeviceDpiScale()
		{
			using (Graphics g = CreateGraphics())
			{
				// 96 DPI is the 100 percent baseline.
				return g.DpiX / 96f;
			}
		}

		/// <summary>
		/// 一覧に表示する値の文字。空白は専用の文字にする
		/// </summary>
		private string Label(string str)
		{
			return (str == m_strBlankKey) ? m_strBlankLabel : str;
		}

		/// <summary>
		/// 検索文字に合う値を一覧に表示する<br/>
		/// 一覧のチェックは値単位で保持するので、絞り込んでも既存の選択は保たれる
		/// </summary>
		private void FillList()
		{
			m_IsUpdating = true;
			try
			{
				string strQuery = m_textBoxSearch.Text;
				m_list.BeginUpdate();
				m_list.Items.Clear();
				foreach (string strValue in m_values)
				{
					// Matching is on the label, ignoring case in the current culture, so the blank
					// value is found by its display name.
					if ((strQuery.Length == 0) || (Label(strValue).IndexOf(strQuery, StringComparison.CurrentCultureIgnoreCase) >= 0))
					{
						m_list.Items.Add(new Item(strValue, Label(strValue)), m_checked[strValue]);
					}
				}
				m_list.EndUpdate();
				UpdateCheckAll();
			}
			finally
			{
				m_IsUpdating = false;
			}
		}

		/// <summary>
		/// 「すべてを選択」の状態を一覧のチェックに合わせる
		/// </summary>
		private void UpdateCheckAll()
		{
			bool bAll = true;
			foreach (Item item in m_list.Items)
			{
				if (!m_checked[item.Key])
				{
					bAll = false;
					break;
				}
			}
			// The flag is saved and restored rather than cleared, because FillList calls this with
			// the flag already set and needs it still set afterwards.
			bool bIsUpdating = m_IsUpdating;
			m_IsUpdating = true;
			// An empty list, such as a search that matches nothing, leaves select-all unchecked.
			m_checkAll.Checked = bAll && (m_list.Items.Count > 0);
			m_IsUpdating = bIsUpdating;
		}

		/// <summary>
		/// 「すべてを選択」をクリックしたときに表示済みの値に反映する
		/// </summary>
		private void CheckAll_CheckedChanged(object sender, EventArgs e)
		{
			if (m_IsUpdating)
			{
				return;
			}
			m_IsUpdating = true;
			try
			{
				// Only the values shown now change, and values hidden by the search keep their
				// checks.
				for (int i = 0; i < m_list.Items.Count; i++)
				{
					m_checked[((Item)m_list.Items[i]).Key] = m_checkAll.Checked;
					// SetItemChecked raises ItemCheck, which also writes m_checked, and the flag
					// stops that handler from posting UpdateCheckAll.
					m_list.SetItemChecked(i, m_checkAll.Checked);
				}
			}
			finally
			{
				m_IsUpdating = false;
			}
		}

		/// <summary>
		/// 項目のチェックが変わったら値で保持する
		/// </summary>
		private void List_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			Item item = (Item)m_list.Items[e.Index];
			m_checked[item.Key] = (e.NewValue == CheckState.Checked);
			if (!m_IsUpdating)
			{
				// ItemCheck is raised before the item changes, so the select-all update is posted
				// to run after this event completes.
				BeginInvoke((Action)UpdateCheckAll);
			}
		}

		/// <summary>
		/// チェック付きの値をフィルタにして OK 終了する
		/// </summary>
		private void Ok_Click(object sender, EventArgs e)
		{
			bool bSearch = m_textBoxSearch.Text.Length > 0;
			var selected = new HashSet<string>(StringComparer.Ordinal);
			bool bAll = true;
			if (bSearch)
			{
				// 検索中は見えている値から選択し、見えていない値は選択から除外する
				foreach (Item item in m_list.Items)
				{
					if (m_checked[item.Key])
					{
						selected.Add(item.Key);
					}
				}
				// For values A, B and blank, a search "a" with only A shown and checked gives {A}.
				// Since 1 is not 3, the filter is {A}.
				bAll = (selected.Count == m_values.Count);
			}
			else
			{
				foreach (KeyValuePair<string, bool> pair in m_checked)
				{
					if (pair.Value)
					{
						selected.Add(pair.Key);
					}
					else
					{
						bAll = false;
					}
				}
			}
			// 1 件も選択されていなければ閉じない（全部除外になる操作を防ぐ）
			if (selected.Count == 0)
			{
				return;
			}
			// bAll means no value is excluded, so null is stored and no filter applies.
			Selected = bAll ? null : selected;
			DialogResult = DialogResult.OK;
		}
	}
}
