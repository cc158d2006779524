namespace FileAuthorityDesigner.Xlsx {
    // horizontal alignment of a range (XStyleChange.AlignmentName gives the file's name)
    public enum XHAlign {
        Left,
        Center,
        Right
    }

    // the side of a range that a border applies to
    public enum XBordersIndex {
        EdgeBottom
    }

    // border weight; any other value is written as thin
    public enum XBorderWeight {
        Medium,
        Thick
    }

    // border line style: None removes the line, Continuous draws a thin one
    public enum XLineStyle {
        None,
        Continuous
    }

    public enum XUnderline {
        Single
    }
}

namespace FileAuthorityDesigner {
    // direction of XSheet sorting in SpreadGearFunc.SortNtAccount: Rows sorts rows by key
    // columns, Columns sorts columns by key rows
    public enum XSortOrientation {
        Rows,
        Columns
    }
}
