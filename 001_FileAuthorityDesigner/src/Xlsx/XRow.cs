/*
 * Keeps the cells of one row as an array of column, style index and value, sorted by column and
 * grown on demand. Each setter finds the column by binary search, then updates the cell in place
 * or inserts it at the complement of the search result. A cell is dropped as soon as it has
 * neither a value nor its own style, so Count counts only those cells. Row height and row style
 * sit alongside as public fields.
 */
using System;

namespace FileAuthorityDesigner.Xlsx {
    public class XRow {
        // cells are stored sparsely in ascending column order (binary search);
        // a wide sheet with only the occasional value costs almost nothing
        // compared to a dense Object[][] of |Columns| slots per row
        private struct XCell {
            public int Column;
            public int Style; // -1 = no own style
            public object Value;
        }

        /// <summary>
        /// Starts on a shared empty array, so an empty row allocates nothing until its first
        /// insert.
        /// </summary>
        private XCell[] m_cells = s_empty;
        /// <summary>
        /// Only the first m_nCount slots are live; the slots beyond are reset to default so they
        /// hold no references.
        /// </summary>
        private int m_nCount;
        private static readonly XCell[] s_empty = new XCell[0];
        public double Height = -1; // -1: automatic
        public int Style = -1; // -1: none (row style covers cells without own style)

        public int Count {
            get { return m_nCount; }
        }

        // i-th stored cell in ascending column order (0 <= i < Count), for
        // iteration without probing all |Columns| positions
        public int ColumnAt(int i) {
            return m_cells[i].Column;
        }

        public object ValueAt(int i) {
            return m_cells[i].Value;
        }

        public int StyleAt(int i) {
            return m_cells[i].Style;
        }

        public object GetValue(int nColumn) {
            int i = Find(nColumn);
            return i < 0 ? null : m_cells[i].Value;
        }

        public int GetStyle(int nColumn) {
            int i = Find(nColumn);
            return i < 0 ? -1 : m_cells[i].Style;
        }

        public void SetValue(int nColumn, object value) {
            int i = Find(nColumn);
            if (i >= 0) {
                m_cells[i].Value = value;
                // Writing null to a cell without its own style removes the cell.
                RemoveIfEmpty(i);
            } else if (value != null) {
                // ~i turns the negative search result back into the insertion index.
                Insert(~i, nColumn, value, -1);
            }
        }

        public void SetStyle(int nColumn, int nStyle) {
            int i = Find(nColumn);
            if (i >= 0) {
                m_cells[i].Style = nStyle;
                RemoveIfEmpty(i);
            } else if (nStyle >= 0) {
                Insert(~i, nColumn, null, nStyle);
            }
        }

        public void Set(int nColumn, object value, int nStyle) {
            int i = Find(nColumn);
            if (i >= 0) {
                m_cells[i].Value = value;
                m_cells[i].Style = nStyle;
                RemoveIfEmpty(i);
            } else if (value != null || nStyle >= 0) {
                Insert(~i, nColumn, value, nStyle);
            }
        }

        public void ClearValues(int nColumn1, int nColumn2) {
            // Walks backwards so that removing a cell does not skip the one after it.
            for (int i = m_nCount - 1; i >= 0; i--) {
                if (nColumn1 <= m_cells[i].Column && m_cells[i].Column <= nColumn2 && m_cells[i].Value != null) {
                    m_cells[i].Value = null;
                    RemoveIfEmpty(i);
                }
            }
        }

        // shifts cells starting at nColumn nCount columns to the right (cells
        // leaving nMaxColumn drop off)
        internal void ShiftColumns(int nColumn, int nCount, int nMaxColumn) {
            // Stops at the first column below nColumn because the cells are sorted; all moved
            // cells shift by the same amount, so the order is kept.
            for (int i = m_nCount - 1; i >= 0 && m_cells[i].Column >= nColumn; i--) {
                m_cells[i].Column += nCount;
            }
            // Cells pushed past nMaxColumn are at the end and are dropped; e.g. with max 16383, a
            // cell at 16382 shifted by 3 is removed.
            while (m_nCount > 0 && m_cells[m_nCount - 1].Column > nMaxColumn) {
                m_nCount--;
                m_cells[m_nCount] = default(XCell);
            }
        }

        public void Clear() {
            // releases the interned strings/formulas as well
            Array.Clear(m_cells, 0, m_nCount);
            m_nCount = 0;
        }

        private void RemoveIfEmpty(int i) {
            if (m_cells[i].Value != null || m_cells[i].Style >= 0) {
                return;
            }
            Array.Copy(m_cells, i + 1, m_cells, i, m_nCount - i - 1);
            m_nCount--;
            m_cells[m_nCount] = default(XCell);
        }

        private void Insert(int i, int nColumn, object value, int nStyle) {
            if (m_nCount == m_cells.Length) {
                // Grows by half with a floor of 4, so the capacity goes 0, 4, 6, 9.
                int nNewLength = Math.Max(4, m_cells.Length + m_cells.Length / 2);
                Array.Resize(ref m_cells, nNewLength);
            }
            if (i < m_nCount) {
                // Opens a gap at i by moving the tail one slot to the right.
                Array.Copy(m_cells, i, m_cells, i + 1, m_nCount - i);
            }
            m_cells[i].Column = nColumn;
            m_cells[i].Value = value;
            m_cells[i].Style = nStyle;
            m_nCount++;
        }

        // ~insertion point (as in List.BinarySearch)
        private int Find(int nColumn) {
            // Fast path for filling columns in ascending order: a column past the last stored one
            // returns ~m_nCount without searching.
            if (m_nCount == 0 || m_cells[m_nCount - 1].Column < nColumn) {
                return ~m_nCount;
            }
            int nMin = 0, nMax = m_nCount - 1;
            while (nMin <= nMax) {
                int nMid = nMin + ((nMax - nMin) >> 1);
                int nColumnMid = m_cells[nMid].Column;
                if (nColumnMid == nColumn) {
                    return nMid;
                }
                if (nColumnMid < nColumn) {
                    nMin = nMid + 1;
                } else {
                    nMax = nMid - 1;
                }
            }
            // e.g. with columns {2,5,9}, searching for 6 ends with nMin 2, so ~2 is returned and
            // an insert there keeps the order.
            return ~nMin;
        }
    }
}
