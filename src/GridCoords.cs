/*
 * Holds a row/column position as two floats that Unity can serialise and that round-trip through a
 * "row,col" string. Integer accessors floor, so fractional and negative values map to the cell
 * containing them. NaN or infinite components mark the coordinates as invalid.
 */
using System;
using System.Globalization;

[System.Serializable]
public struct GridCoords {
	
	public static GridCoords ORIGIN = new GridCoords(0, 0);
	public static GridCoords UNIT_DIM = new GridCoords(1, 1);
	public static GridCoords INVALID = new GridCoords(float.NaN, float.NaN);

	[UnityEngine.SerializeField]
	private float m_row;
	[UnityEngine.SerializeField]
	private float m_col;
	
	/// <summary>
	/// Needs at least two comma-separated tokens: extra tokens are ignored and a missing one
	/// throws.
	/// </summary>
	public GridCoords(string encodedForm) {
		string[] encodedToks = encodedForm.Split(new string[] {","}, System.StringSplitOptions.None);
		// Parsing and encode() use the invariant culture, so the comma only ever separates the two.
		m_row = float.Parse(encodedToks[0], CultureInfo.InvariantCulture);
		m_col = float.Parse(encodedToks[1], CultureInfo.InvariantCulture);
	}

	public GridCoords(float row, float col) {
		m_row = row;
		m_col = col;
	}
	
	public int getRow() { 
		// Flooring gives -1 for -0.5, where a plain cast would give 0.
		return (int)Math.Floor(m_row); 
	}
	
	public int getCol() {
		return (int)Math.Floor(m_col);
	}
	
	public double getRowDouble() { return m_row; }
	public double getColDouble() { return m_col; }
	
	public string encode() {
		return m_row.ToString(CultureInfo.InvariantCulture) + "," + m_col.ToString(CultureInfo.InvariantCulture);
	}
	
	public GridCoords getGridCoords() {
		return this;
	}
	
	public override string ToString() {
		return "GridCoords [row=" + m_row + ", col=" + m_col + "]";
	}

	/// <summary>
	/// Components are truncated to int, so rows 1.2 and 1.7 with the same column hash alike.
	/// </summary>
	public override int GetHashCode() {
		int result = 1;
		result = 31 * result +(int)m_col;
		result = 31 * result + (int)m_row;
		return result;
	}
	
	public bool Equals(GridCoords obj) {
		// NaN never equals itself, so INVALID does not Equal INVALID.
		return m_col == obj.m_col && m_row == obj.m_row;
	}

	public bool Invalid() {
		return float.IsNaN(m_col) || float.IsInfinity(m_col) || float.IsNaN(m_row) || float.IsInfinity(m_row);
	}
	public bool Valid() {
		return !(float.IsNaN(m_col) || float.IsInfinity(m_col) || float.IsNaN(m_row) || float.IsInfinity(m_row));
	}
}
