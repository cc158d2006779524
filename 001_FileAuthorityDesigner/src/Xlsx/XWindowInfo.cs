/*
 * Holds split counts and a freeze flag for a sheet and writes them to the sheet's FreezeRows and
 * FreezeColumns after every change. While freezing is off, both are set to zero, so split counts
 * set earlier take effect once FreezePanes turns on. ScrollRow and ScrollColumn are only stored.
 */
namespace FileAuthorityDesigner.Xlsx {
    // split settings mapped onto the freeze panes of the sheet
    public sealed class XWindowInfo {
        private readonly XSheet m_sheet;
        private int m_nSplitRows;
        private int m_nSplitColumns;
        private bool m_IsFreezePanes;

        internal XWindowInfo(XSheet sheet) {
            m_sheet = sheet;
        }

        public int ScrollRow {
            get; set;
        }

        public int ScrollColumn {
            get; set;
        }

        public int SplitRows {
            get { return m_nSplitRows; }
            set {
                m_nSplitRows = value;
                Apply();
            }
        }

        public int SplitColumns {
            get { return m_nSplitColumns; }
            set {
                m_nSplitColumns = value;
                Apply();
            }
        }

        public bool FreezePanes {
            get { return m_IsFreezePanes; }
            set {
                m_IsFreezePanes = value;
                Apply();
            }
        }

        private void Apply() {
            // e.g. SplitRows 1 with FreezePanes true freezes the top row; turning FreezePanes off
            // writes 0 but keeps the stored split counts.
            m_sheet.FreezeRows = m_IsFreezePanes ? m_nSplitRows : 0;
            m_sheet.FreezeColumns = m_IsFreezePanes ? m_nSplitColumns : 0;
        }
    }
}
