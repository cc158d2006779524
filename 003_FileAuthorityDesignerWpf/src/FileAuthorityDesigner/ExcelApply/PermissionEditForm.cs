/*
 * Edits one access-permission cell in a dialog. The constructor parses the cell text into CellAce
 * entries, lists the inherited ones read-only in an info row, and loads each explicit one into a
 * three-column grid row; each row's Tag keeps the original entry and its rights choice. Every grid
 * change, add, delete or inherited copy calls UpdatePreview, which rebuilds the text through
 * MakeCellText; OK runs the same rebuild and stores the result in CellText. The rebuild turns rows
 * back into entries with RowToAce, appends the untouched inherited list after them, and picks the
 * name-based or SID-based formatter. Controls are first placed at fixed coordinates, then moved
 * and resized from measured text at the end of the constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FileAuthorityDesigner.ExcelApply
{
    // アクセス権セルを表形式で編集する。
    // 継承ACEは編集対象にせず、再構成時に明示権限の後ろへ戻す。
    internal sealed class PermissionEditForm : Form
    {
        /// <summary>
        /// These indexes must match the order in which InitGrid adds the kind, rights and
        /// apply-onto columns; AddRow, RowToAce and the grid handlers read cells by them.
        /// </summary>
        private const int COL_TYPE = 0;
        private const int COL_RIGHTS = 1;
        private const int COL_APPLYONTO = 2;

        // 対象がフォルダか
        private readonly bool m_IsDirectory;

        // 取り込み元が名前（名前解決値）か（再構成で混在するSID表記を避ける）
        private bool m_IsNames;

        // 適用先ラベル
        private readonly string[] m_applyOnto;

        // 編集結果のセル文字列
        public string CellText { get; private set; }
        /// <summary>
        /// Every label, combo item and comparison string in the form comes from this lookup, so the
        /// deny test in RowToAce matches a cell only when the same message text comes back each
        /// time.
        /// </summary>
        private static string Msg(int n)
        {
            return Lib.Messages.Message(n);
        }

        // 継承ACE。編集対象にせず、再構成時に末尾へ戻す。
        private readonly List<CellAce> m_inherited = new List<CellAce>();

        /// <summary>
        /// Holds the explicit entries only, one row per entry, in the order MakeCellText writes
        /// them back.
        /// </summary>
        private readonly DataGridView m_grid = new DataGridView();
        private readonly TextBox m_textPreview = new TextBox();
        /// <summary>
        /// Label and value pairs in the order AddInfo creates them; LayoutByHeights re-aligns them,
        /// and the constructor takes the last pair to attach tooltips to the inherited row.
        /// </summary>
        private readonly List<KeyValuePair<Label, TextBox>> m_infoRows = new List<KeyValuePair<Label, TextBox>>();
        private readonly Button m_buttonAdd = new Button();
        private readonly Button m_buttonDelete = new Button();
        private readonly Button m_buttonCopyInherited = new Button();
        /// <summary>
        /// One tooltip component is shared by all controls and is disposed together with the form.
        /// </summary>
        private readonly ToolTip m_toolTip = new ToolTip();
        private readonly Button m_buttonOK = new Button();
        private readonly Button m_buttonCancel = new Button();
        /// <summary>
        /// Preset rights in insertion order, each stored normalized and unique; AddRow, RowToAce,
        /// Describe and the tooltip all match rows against this list.
        /// </summary>
        private readonly List<RightsChoice> m_rightsChoices = new List<RightsChoice>();

        /// <summary>
        /// Throws ArgumentException when the cell text cannot be parsed, so the caller must handle
        /// that before showing the dialog.
        /// </summary>
        public PermissionEditForm(string strPath, bool IsDirectory, string strAccount, string strCell)
        {
            m_IsDirectory = IsDirectory;

            // セルを解析する
            string strError;
            // A null list means parsing failed, and strError then carries the reason that is
            // appended to the exception message.
            List<CellAce> lstAces = PermissionCell.Parse(strCell, IsDirectory, out strError);
            if (lstAces == null)
            {
                throw new ArgumentException(Msg(10604) + strError);
            }
            // CellText starts as the input (empty for null), so a cancelled dialog hands back the
            // original text unchanged.
            CellText = strCell ?? "";
            // One name-sourced entry is enough to switch MakeCellText to the name-based formatter
            // for the whole cell.
            m_IsNames = lstAces.Exists(a => a.IsFromName);

            // Seven apply-onto labels are always built; missing message entries fall back to the
            // index text, e.g. a five-item array yields five message labels plus "5" and "6", so
            // lookups by index never run past the array.
            string[] strApply = Lib.Messages.MessageArray(1088);
            m_applyOnto = new string[7];
            for (int i = 0; i < 7; i++)
            {
                m_applyOnto[i] = (strApply != null && i < strApply.Length) ? strApply[i] : i.ToString();
            }

            // 権限の定番
            AddChoice(2032127u, Msg(10254));
            // Each preset is normalized before it is stored; a value that normalizes to one
            // already present is skipped, and the earlier label is kept.
            AddChoice(197055u, Msg(10255));
            AddChoice(131241u, Msg(10256));
            AddChoice(131209u, Msg(10258));
            AddChoice(278u, Msg(10259));
            // This preset's label joins two earlier labels, and its value is kept only if it
            // normalizes to something not already listed.
            AddChoice(131519u, Msg(10256) + " + " + Msg(10259));

            Text = Msg(10592);
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            // These sizes are provisional; FitRightsColumn and LayoutByHeights may widen or
            // heighten the form later.
            ClientSize = new Size(Alsarex.Shared.UI.UIStyle.S(720), Alsarex.Shared.UI.UIStyle.S(470));
            MinimumSize = new Size(Alsarex.Shared.UI.UIStyle.S(560), Alsarex.Shared.UI.UIStyle.S(400));

            // 対象（パス／明細のアカウント名）
            int y = 12;
            // AddInfo advances y by 27 per row, so after the three info rows the explicit label
            // and the grid start 81 below the first row.
            AddInfo(Msg(10593), strPath, ref y);
            AddInfo(Msg(10594), strAccount, ref y);

            // 継承ACEは一覧として表示だけする
            List<string> lstCommon = new List<string>();
            // Inherited entries are split off here in their parsed order and never enter the grid.
            foreach (CellAce common in lstAces)
            {
                if (common.IsInherited)
                {
                    m_inherited.Add(common);
                    lstCommon.Add(Describe(common));
                }
            }
            // With no inherited entries a placeholder message is shown; otherwise the descriptions
            // are joined with " / ".
            AddInfo(Msg(10595), lstCommon.Count == 0 ? Msg(10596) : string.Join(" / ", lstCommon.ToArray()), ref y);
            // The inherited row is the last pair added so far, so index Count - 1 targets it; this
            // must run before any later AddInfo call.
            m_toolTip.SetToolTip(m_infoRows[m_infoRows.Count - 1].Key, Msg(11197));
            m_toolTip.SetToolTip(m_infoRows[m_infoRows.Count - 1].Value, Msg(11197));
            Disposed += (s, e) => m_toolTip.Dispose();

            // 明示権限
            Label labelExplicit = new Label { Text = Msg(10597), Location = new Point(12, y + 6), AutoSize = true };
            Controls.Add(labelExplicit);
            // Moves y past the explicit label so the grid starts beneath it.
            y += 28;

            // InitGrid must run before AddRow, because rows need the three columns and the
            // apply-onto items to exist.
            InitGrid(y);
            // Explicit entries are loaded in parsed order, and MakeCellText keeps that order when
            // it rebuilds.
            foreach (CellAce ace in lstAces)
            {
                if (!ace.IsInherited)
                {
                    AddRow(ace);
                }
            }

            // 行の追加・削除
            m_buttonAdd.Text = Msg(10601);
            // The fixed y of 330 is provisional; LayoutByHeights moves all three row buttons above
            // the preview band.
            m_buttonAdd.Location = new Point(12, 330);
            m_buttonAdd.Size = new Size(Alsarex.Shared.UI.UIStyle.S(100), Alsarex.Shared.UI.UIStyle.S(27));
            m_buttonAdd.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            m_buttonAdd.Click += (s, e) =>
            {
                CellAce added = new CellAce();
                // Normalized the same way AddChoice stores presets, so AddRow finds a matching
                // preset instead of building a special item. Folders get apply-onto index 1 and
                // files -1, the same defaults RowToAce uses.
                added.Rights = PermissionCell.Normalize(131241u);
                added.ApplyOnto = m_IsDirectory ? 1 : -1;
                AddRow(added);
                UpdatePreview();
            };
            Controls.Add(m_buttonAdd);
            m_buttonDelete.Text = Msg(10602);
            m_buttonDelete.Location = new Point(m_buttonAdd.Right + 6, 330);
            m_buttonDelete.Size = new Size(Alsarex.Shared.UI.UIStyle.S(100), Alsarex.Shared.UI.UIStyle.S(27));
            m_buttonDelete.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            m_buttonDelete.Click += (s, e) =>
            {
                // Removes only the current row and does nothing when no row is current; the
                // rebuilt text simply loses that entry.
                if (m_grid.CurrentRow != null)
                {
                    m_grid.Rows.Remove(m_grid.CurrentRow);
                    UpdatePreview();
                }
            };
            Controls.Add(m_buttonDelete);
            m_buttonCopyInherited.Text = Msg(11195);
            // The left position is provisional; LayoutByHeights puts this button after the delete
            // button.
            m_buttonCopyInherited.Location = new Point(224, 330);
            m_buttonCopyInherited.MinimumSize = new Size(Alsarex.Shared.UI.UIStyle.S(100), Alsarex.Shared.UI.UIStyle.S(27));
            m_buttonCopyInherited.AutoSize = true;
            m_buttonCopyInherited.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            // The button is enabled only when the cell had inherited entries to copy.
            m_buttonCopyInherited.Enabled = m_inherited.Count > 0;
            m_toolTip.SetToolTip(m_buttonCopyInherited, Msg(11196));
            // Each inherited entry is appended as an explicit row with the same rights, raw
            // rights, deny flag, apply-onto and no-propagate flag. The inherited list itself
            // stays, so the rebuilt text holds both the copies and the inherited entries, and each
            // click appends the copies again.
            m_buttonCopyInherited.Click += (s, e) =>
            {
                foreach (CellAce inherited in m_inherited)
                {
                    CellAce copied = new CellAce
                    {
                        Rights = inherited.Rights,
                        RawRights = inherited.RawRights,
                        IsDeny = inherited.IsDeny,
                        ApplyOnto = inherited.ApplyOnto,
                        IsNoPI = inherited.IsNoPI,
                        IsInherited = false
                    };
                    AddRow(copied);
                }
                // Widens the rights column for any new special items but passes false, so the form
                // width stays as it is.
                FitRightsColumn(false);
                m_grid.Invalidate();
                UpdatePreview();
            };
            Controls.Add(m_buttonCopyInherited);

            // 保存前に表示して確認できる再構成プレビュー
            Label labelPreview = new Label
            {
                Text = Msg(10603),
                Location = new Point(12, 370),
                AutoSize = true,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };
            Controls.Add(labelPreview);
            m_textPreview.Location = new Point(12, 390);
            // Width minus 24 leaves a 12-pixel margin on each side.
            m_textPreview.Size = new Size(ClientSize.Width - 24, Alsarex.Shared.UI.UIStyle.S(21));
            m_textPreview.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            m_textPreview.ReadOnly = true;
            Controls.Add(m_textPreview);
            m_toolTip.SetToolTip(m_textPreview, Msg(11198));
            m_toolTip.SetToolTip(labelPreview, Msg(11198));

            m_buttonOK.Text = Msg(FADDefine.MESSAGE_0000001009_OK);
            m_buttonOK.Size = new Size(Alsarex.Shared.UI.UIStyle.S(90), Alsarex.Shared.UI.UIStyle.S(27));
            // Sits one cancel-button width plus a 6 gap to the left of Cancel, with both buttons
            // 12 from the right edge.
            m_buttonOK.Location = new Point(ClientSize.Width - 12 - Alsarex.Shared.UI.UIStyle.S(90) - 6 - m_buttonOK.Width, 431);
            m_buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_buttonOK.Click += (s, e) =>
            {
                // Commits a cell that is still being edited; otherwise its last value would be
                // left out of CellText.
                m_grid.EndEdit();
                CellText = MakeCellText();
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(m_buttonOK);

            m_buttonCancel.Text = Msg(10374);
            m_buttonCancel.Size = new Size(Alsarex.Shared.UI.UIStyle.S(90), Alsarex.Shared.UI.UIStyle.S(27));
            m_buttonCancel.Location = new Point(ClientSize.Width - 12 - m_buttonCancel.Width, 431);
            m_buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Cancel closes through its DialogResult alone and never touches CellText, so the
            // original text remains.
            m_buttonCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(m_buttonCancel);

            AcceptButton = m_buttonOK;
            CancelButton = m_buttonCancel;

            Alsarex.Shared.UI.UIStyle.ApplyToForm(this, new Button[] { m_buttonOK });

            // Order matters: the form is widened first, LayoutByHeights then sizes the value boxes
            // from the final width, and the preview is filled last once all rows exist.
            FitRightsColumn(true);
            FitRowHeight();
            LayoutByHeights(labelExplicit, labelPreview);
            UpdatePreview();
        }

        // 実際の行・ラベル高さで明細行を空けてから下部を置く。
        // 明細欄が最小高さに足りない時はフォームを広げる。
        private void LayoutByHeights(Label labelExplicit, Label labelPreview)
        {
            // The label column starts at UIStyle.S(205) and grows to the widest measured label
            // plus UIStyle.S(6), so no label is clipped.
            int labelWidth = Alsarex.Shared.UI.UIStyle.S(205);
            foreach (KeyValuePair<Label, TextBox> row in m_infoRows)
            {
                Size sz = TextRenderer.MeasureText(row.Key.Text, row.Key.Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                labelWidth = Math.Max(labelWidth, sz.Width + Alsarex.Shared.UI.UIStyle.S(6));
            }
            int pad = Alsarex.Shared.UI.UIStyle.S(12);
            int valueLeft = pad + labelWidth + Alsarex.Shared.UI.UIStyle.S(3);
            // 値欄の最小幅を確保
            if (ClientSize.Width - pad - valueLeft < Alsarex.Shared.UI.UIStyle.S(240))
            {
                // Widens the form so the value boxes keep the minimum width; e.g. with pad 12,
                // labelWidth 300, gap 3 and minimum 240, valueLeft is 315 and a narrower client
                // becomes 315 + 240 + 12 = 567 wide.
                ClientSize = new Size(valueLeft + Alsarex.Shared.UI.UIStyle.S(240) + pad, ClientSize.Height);
            }
            int gap = Alsarex.Shared.UI.UIStyle.S(6);
            int top = pad;
            foreach (KeyValuePair<Label, TextBox> row in m_infoRows)
            {
                // Rows stack from the top. Each label is as tall as the larger of its box and its
                // measured text, and the next row starts a gap below the lower of the two bottoms.
                row.Key.AutoSize = false;
                row.Key.Left = pad;
                row.Key.Width = labelWidth;
                row.Value.Left = valueLeft;
                row.Value.Width = ClientSize.Width - pad - valueLeft;
                row.Value.Top = top;
                row.Key.Top = top;
                int rowTextHeight = TextRenderer.MeasureText(row.Key.Text, row.Key.Font).Height + Alsarex.Shared.UI.UIStyle.S(2);
                row.Key.Height = Math.Max(row.Value.Height, rowTextHeight);
                row.Key.TextAlign = ContentAlignment.MiddleLeft;
                top = Math.Max(row.Key.Bottom, row.Value.Bottom) + Alsarex.Shared.UI.UIStyle.S(6);
            }
            labelExplicit.Top = top + Alsarex.Shared.UI.UIStyle.S(2);
            int gridTop = labelExplicit.Bottom + Alsarex.Shared.UI.UIStyle.S(4);
            int bottom = ClientSize.Height - pad;
            // The bottom band is laid out upward from the bottom edge: OK and Cancel, then the
            // preview box, its label, and the row buttons; the grid fills what is left.
            m_buttonOK.Top = bottom - m_buttonOK.Height;
            m_buttonCancel.Top = m_buttonOK.Top;
            m_textPreview.Top = m_buttonOK.Top - gap - m_textPreview.Height;
            labelPreview.Top = m_textPreview.Top - Alsarex.Shared.UI.UIStyle.S(4) - labelPreview.Height;
            // 権限行の追加・削除はプレビュー帯の上に置く
            m_buttonAdd.Top = labelPreview.Top - Alsarex.Shared.UI.UIStyle.S(10) - m_buttonAdd.Height;
            m_buttonDelete.Top = m_buttonAdd.Top;
            m_buttonCopyInherited.Top = m_buttonAdd.Top;
            m_buttonCopyInherited.Left = m_buttonDelete.Right + Alsarex.Shared.UI.UIStyle.S(6);
            int gridBottom = m_buttonAdd.Top - Alsarex.Shared.UI.UIStyle.S(6);
            // The grid spans from below the explicit label down to 6 above the row buttons.
            int gridHeight = gridBottom - gridTop;
            if (gridHeight < Alsarex.Shared.UI.UIStyle.S(120))
            {
                // 下端アンカーを外してからフォームを広げ、表の最小高さを確保する
                int add = Alsarex.Shared.UI.UIStyle.S(120) - gridHeight;
                // The bottom anchor is removed so the grid does not stretch with the enlargement,
                // then restored so later resizing stretches it. Bottom-anchored controls move down
                // by add; e.g. a 90 grid gives add 30.
                m_grid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                ClientSize = new Size(ClientSize.Width, ClientSize.Height + add);
                m_grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                gridHeight = Alsarex.Shared.UI.UIStyle.S(120);
            }
            m_grid.Top = gridTop;
            m_grid.Height = gridHeight;
            // The minimum form height keeps at least UIStyle.S(80) of grid visible when the user
            // shrinks the window.
            MinimumSize = new Size(MinimumSize.Width, Math.Max(MinimumSize.Height, Height - gridHeight + Alsarex.Shared.UI.UIStyle.S(80)));
        }

        private void AddChoice(uint rights, string strText)
        {
            // Duplicates are detected on normalized values, so two raw masks that normalize alike
            // yield one preset carrying the first label.
            uint normalized = PermissionCell.Normalize(rights);
            foreach (RightsChoice exists in m_rightsChoices)
            {
                if (exists.Rights == normalized)
                {
                    return;
                }
            }
            m_rightsChoices.Add(new RightsChoice { Rights = normalized, Text = strText });
        }

        private void AddInfo(string strLabel, string strValue, ref int y)
        {
            // These coordinates and sizes are provisional; LayoutByHeights later sets left, width,
            // top and height for every pair.
            Label label = new Label { Text = strLabel, Location = new Point(12, y + 3), Size = new Size(205, 18), AutoSize = false };
            Controls.Add(label);
            TextBox value = new TextBox
            {
                Text = strValue,
                Location = new Point(220, y),
                Size = new Size(488, 21),
                ReadOnly = true,
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right
            };
            Controls.Add(value);
            m_infoRows.Add(new KeyValuePair<Label, TextBox>(label, value));
            y = y + 27;
        }

        private void InitGrid(int y)
        {
            m_grid.Location = new Point(12, y);
            // The height 324 - y ends the grid just above the buttons' provisional row at 330.
            m_grid.Size = new Size(ClientSize.Width - 24, 324 - y);
            m_grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Rows can be added or removed only through the buttons, so every row passes through
            // AddRow and carries the RowState Tag that RowToAce casts.
            m_grid.AllowUserToAddRows = false;
            m_grid.AllowUserToDeleteRows = false;
            m_grid.AllowUserToResizeRows = false;
            m_grid.RowHeadersVisible = false;
            m_grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            m_grid.EditMode = DataGridViewEditMode.EditOnEnter;
            m_grid.BackgroundColor = SystemColors.Window;
            Alsarex.Shared.UI.UIStyle.StyleGrid(m_grid);

            // 設定の種類
            DataGridViewComboBoxColumn kind = new DataGridViewComboBoxColumn();
            kind.HeaderText = Msg(10598);
            kind.Width = Alsarex.Shared.UI.UIStyle.S(110);
            kind.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
            kind.FlatStyle = FlatStyle.Flat;
            // The first item means allow and the second deny; AddRow writes these texts, and
            // RowToAce treats only the second as deny.
            kind.Items.AddRange(new object[] { Msg(311), Msg(10102) });
            m_grid.Columns.Add(kind);

            // 権限（定番＋既存値の拡張用）
            DataGridViewComboBoxColumn rights = new DataGridViewComboBoxColumn();
            rights.HeaderText = Msg(10599);
            rights.Width = Alsarex.Shared.UI.UIStyle.S(250);
            rights.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
            rights.FlatStyle = FlatStyle.Flat;
            // No column-level items are set; AddRow fills each cell's own list, so a special value
            // appears only in its own row.
            m_grid.Columns.Add(rights);

            // 適用先（フォルダのときだけ表示する）
            DataGridViewComboBoxColumn apply = new DataGridViewComboBoxColumn();
            apply.HeaderText = Msg(10600);
            apply.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
            apply.FlatStyle = FlatStyle.Flat;
            apply.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // The apply-onto column is still added for files, only hidden, so index 2 exists for
            // every target.
            if (m_IsDirectory)
            {
                apply.Items.AddRange(m_applyOnto);
            }
            apply.Visible = m_IsDirectory;
            m_grid.Columns.Add(apply);
            if (!m_IsDirectory)
            {
                // For files the rights column takes the remaining width, so FitRightsColumn sets
                // only its minimum width.
                rights.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }

            // コンボを選んだ瞬間に反映する
            m_grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (m_grid.IsCurrentCellDirty)
                {
                    // Committing on the dirty state makes a combo choice raise CellValueChanged at
                    // once, not when the cell is left.
                    m_grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            m_grid.CellValueChanged += (s, e) =>
            {
                // The tooltip is refreshed only for the rights column, while the preview is
                // rebuilt on any change.
                if (e.RowIndex >= 0 && e.ColumnIndex == COL_RIGHTS)
                {
                    UpdateRightsToolTip(m_grid.Rows[e.RowIndex]);
                }
                UpdatePreview();
            };
            // Errors raised by the grid, such as a cell value missing from its combo items, are
            // not thrown.
            m_grid.DataError += (s, e) => e.ThrowException = false;
            m_grid.Paint += (s, e) =>
            {
                // 行が無いときは案内文を表示する
                if (m_grid.Rows.Count > 0) return;
                Rectangle rc = m_grid.ClientRectangle;
                int headerHeight = m_grid.ColumnHeadersVisible ? m_grid.ColumnHeadersHeight : 0;
                rc = new Rectangle(rc.Left + 8, rc.Top + headerHeight + 8,
                    Math.Max(0, rc.Width - 16),
                    Math.Max(0, rc.Height - headerHeight - 16));
                TextRenderer.DrawText(e.Graphics, Msg(11194), m_grid.Font, rc,
                    SystemColors.GrayText, TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter);
            };
            // Adding or removing rows repaints the grid so the empty-grid hint appears or
            // disappears.
            m_grid.RowsRemoved += (s, e) => m_grid.Invalidate();
            m_grid.RowsAdded += (s, e) => m_grid.Invalidate();

            Controls.Add(m_grid);
        }

        // 行を追加し、ACEの値で初期化する
        private void AddRow(CellAce ace)
        {
            int index = m_grid.Rows.Add();
            DataGridViewRow row = m_grid.Rows[index];

            // The deny flag picks one of the two type texts that InitGrid listed.
            row.Cells[COL_TYPE].Value = ace.IsDeny ? Msg(10102) : Msg(311);

            DataGridViewComboBoxCell rightsCell = (DataGridViewComboBoxCell)row.Cells[COL_RIGHTS];
            RightsChoice special = null;
            // Every row's combo gets all presets; a preset is selected only when its Rights equals
            // the entry's rights exactly.
            foreach (RightsChoice choice in m_rightsChoices)
            {
                rightsCell.Items.Add(choice.Text);
                if (choice.Rights == ace.Rights)
                {
                    special = choice;
                }
            }
            if (special == null)
            {
                // A deny flag of false and apply-onto of -1 make the formatted text carry only the
                // rights, and the '+' signs are stripped from the label.
                CellAce dummy = new CellAce { Rights = ace.Rights, IsDeny = false, ApplyOnto = -1 };
                special = new RightsChoice
                {
                    Rights = ace.Rights,
                    Text = string.Format(Msg(10608), PermissionCell.Format(dummy).Replace("+", ""))
                };
                rightsCell.Items.Add(special.Text);
            }
            row.Cells[COL_RIGHTS].Value = special.Text;
            // The Tag keeps the original entry, read later for its no-propagate flag, and the
            // choice RowToAce falls back to when the text matches no preset.
            row.Tag = new RowState { Original = ace, Special = special };
            UpdateRightsToolTip(row);

            if (m_IsDirectory)
            {
                // Any out-of-range apply-onto, including -1, shows label 1; e.g. an index of 9 is
                // displayed as index 1.
                int nApply = (ace.ApplyOnto >= 0 && ace.ApplyOnto < 7) ? ace.ApplyOnto : 1;
                row.Cells[COL_APPLYONTO].Value = m_applyOnto[nApply];
            }
            // 追加した行の権限欄を選択する
            m_grid.CurrentCell = row.Cells[COL_RIGHTS];
        }

        // 行の高さを文字の高さに合わせる
        private void FitRowHeight()
        {
            // Measuring "Agy" covers both tall and descending letters; 10 is added, and the height
            // never drops below the template height.
            int height = Math.Max(
                m_grid.RowTemplate.Height,
                TextRenderer.MeasureText("Agy", m_grid.Font).Height + Alsarex.Shared.UI.UIStyle.S(10));
            m_grid.RowTemplate.Height = height;
            foreach (DataGridViewRow row in m_grid.Rows)
            {
                row.Height = height;
            }
        }

        // 権限欄を候補文字列が全文見える幅にする
        private void FitRightsColumn(bool IsWindow)
        {
            DataGridViewColumn c = m_grid.Columns[COL_RIGHTS];
            int textLimit = 0;
            // 候補文字列の最大幅を測る
            foreach (DataGridViewRow r in m_grid.Rows)
            {
                DataGridViewComboBoxCell rights = r.Cells[COL_RIGHTS] as DataGridViewComboBoxCell;
                if (rights == null) continue;
                foreach (object item in rights.Items)
                {
                    // Takes the widest item text across every row's combo and all presets.
                    textLimit = Math.Max(textLimit,
                        TextRenderer.MeasureText(Convert.ToString(item), m_grid.Font).Width);
                }
            }
            foreach (RightsChoice choice in m_rightsChoices)
            {
                textLimit = Math.Max(textLimit,
                    TextRenderer.MeasureText(choice.Text, m_grid.Font).Width);
            }
            // e.g. a widest text of 300 gives max(UIStyle.S(250), 300 + UIStyle.S(32)); the width
            // is then capped at 2000.
            int needed = Math.Max(Alsarex.Shared.UI.UIStyle.S(250), textLimit + Alsarex.Shared.UI.UIStyle.S(32));
            // 自動伸縮列では最小幅だけを設定する
            if (c.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
            {
                // A Fill column sizes itself, so only its minimum width can be enforced.
                c.MinimumWidth = Math.Min(needed, 2000);
            }
            else
            {
                c.Width = Math.Min(needed, 2000);
            }
            // With false the form keeps its width, and the grid can scroll sideways instead.
            if (!IsWindow)
            {
                // 継承の再表示はフォーム幅を変えず、表は内部に横スクロールを持てる
                return;
            }
            // スクロールバーまで含め、権限全文が見える幅へフォームを広げる（画面幅まで）
            int excess = (m_IsDirectory ? Alsarex.Shared.UI.UIStyle.S(220) : 0);
            // Sums the margins, the type column, the rights width, room for the apply-onto column
            // when it is visible, a vertical scrollbar and borders.
            int needClient = Alsarex.Shared.UI.UIStyle.S(12) + m_grid.Columns[COL_TYPE].Width + Math.Min(needed, 2000)
                + excess + SystemInformation.VerticalScrollBarWidth + SystemInformation.BorderSize.Width * 4 + Alsarex.Shared.UI.UIStyle.S(12);
            int screenWidth = Screen.FromPoint(Cursor.Position).WorkingArea.Width - Alsarex.Shared.UI.UIStyle.S(40);
            // The form never shrinks; e.g. with a client width of 720, a need of 900 and a screen
            // limit of 800, the target is 800.
            int target = Math.Min(Math.Max(ClientSize.Width, needClient), Math.Max(ClientSize.Width, screenWidth));
            if (target > ClientSize.Width)
            {
                ClientSize = new Size(target, ClientSize.Height);
            }
        }

        // 権限欄が候補外の既存値を保持しているときだけ説明のツールチップを出す
        private void UpdateRightsToolTip(DataGridViewRow row)
        {
            // The tooltip shows only when the row has state, the chosen text is not a preset, and
            // it equals that row's special text.
            RowState st = row.Tag as RowState;
            string selected = Convert.ToString(row.Cells[COL_RIGHTS].Value);
            bool isKnown = false;
            foreach (RightsChoice choice in m_rightsChoices)
            {
                if (choice.Text == selected) { isKnown = true; break; }
            }
            row.Cells[COL_RIGHTS].ToolTipText =
                st != null && !isKnown && selected == st.Special.Text ? selected + Environment.NewLine + Msg(11199) : "";
        }

        // 行 → CellAce
        private CellAce RowToAce(DataGridViewRow row)
        {
            // The cast relies on AddRow having set a RowState on every row.
            RowState st = (RowState)row.Tag;
            CellAce a = new CellAce();
            a.IsInherited = false;
            // Deny only on an ordinal match with the deny text; any other value, including empty,
            // becomes allow.
            a.IsDeny = string.Equals(Convert.ToString(row.Cells[COL_TYPE].Value), Msg(10102), StringComparison.Ordinal);

            string strRights = Convert.ToString(row.Cells[COL_RIGHTS].Value);
            // When the row's special choice is a preset, this fallback already equals that
            // preset's value.
            a.Rights = st.Special.Rights; // 候補に無ければ既存値（特殊値）へ戻す
            foreach (RightsChoice choice in m_rightsChoices)
            {
                if (choice.Text == strRights)
                {
                    a.Rights = choice.Rights;
                    break;
                }
            }

            a.ApplyOnto = -1;
            if (m_IsDirectory)
            {
                // An unknown label maps to index 1; for files apply-onto stays -1 and the
                // no-propagate flag is not carried over.
                int nApply = Array.IndexOf(m_applyOnto, Convert.ToString(row.Cells[COL_APPLYONTO].Value));
                a.ApplyOnto = (nApply >= 0 ? nApply : 1);
                a.IsNoPI = PermissionCell.KeepNoPI(st.Original.IsNoPI, a.ApplyOnto);
            }
            return a;
        }

        private string MakeCellText()
        {
            // Explicit rows come first in grid order, then the inherited entries unchanged.
            List<CellAce> aces = new List<CellAce>();
                foreach (DataGridViewRow row in m_grid.Rows)
                {
                    aces.Add(RowToAce(row));
                }
                aces.AddRange(m_inherited); // 明示権限の末尾にまとめて再構成する

            // 名前解決値で読んだものは、名前のまま戻してから再構成する（SID表記を混在させない）
            if (!m_IsNames)
            {
                // No name-sourced input, so the entries are written with PermissionCell.Format;
                // otherwise the name-based formatter writes them.
                return PermissionCell.Format(aces);
            }
            return Core.ExplorerCellText.Format(aces, m_IsDirectory);
        }

        private void UpdatePreview()
        {
            try
            {
                // Any exception from the rebuild becomes the preview text instead of leaving the
                // event handler. The OK handler calls MakeCellText without this catch.
                m_textPreview.Text = MakeCellText();
            }
            catch (Exception e)
            {
                m_textPreview.Text = e.Message;
            }
        }

        // 継承ACEの説明文
        private string Describe(CellAce ace)
        {
            // Uses the preset label when the rights match one exactly; otherwise it formats the
            // rights alone, with '+' removed.
            string strRights = null;
            foreach (RightsChoice choice in m_rightsChoices)
            {
                if (choice.Rights == ace.Rights)
                {
                    strRights = choice.Text;
                    break;
                }
            }
            if (strRights == null)
            {
                CellAce dummy = new CellAce { Rights = ace.Rights, ApplyOnto = -1 };
                strRights = PermissionCell.Format(dummy).Replace("+", "");
            }
            // e.g. a deny entry on a folder reads "<deny text>: <rights> (<apply-onto label>)";
            // the suffix appears only for an index from 0 to 6.
            string s = (ace.IsDeny ? Msg(10102) + ": " : "") + strRights;
            if (m_IsDirectory && ace.ApplyOnto >= 0 && ace.ApplyOnto < 7)
            {
                s = s + " (" + m_applyOnto[ace.ApplyOnto] + ")";
            }
            return s;
        }

        // 権限の定番
        private sealed class RightsChoice
        {
            /// <summary>
            /// Stored normalized by AddChoice, and compared with ==.
            /// </summary>
            public uint Rights;
            public string Text;
            /// <summary>
            /// Returns the label text when the object is shown as text.
            /// </summary>
            public override string ToString() { return Text; }
        }

        // 行に添付した状態（元のACEと候補外の権限値）
        private sealed class RowState
        {
            /// <summary>
            /// The entry the row was built from; RowToAce reads only its no-propagate flag.
            /// </summary>
            public CellAce Original;
            /// <summary>
            /// Either the matching preset or a choice built for a value that matches none, used
            /// when the cell text fits no preset.
            /// </summary>
            public RightsChoice Special;
        }
    }
}
