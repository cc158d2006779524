/*
 * Measures and draws single-line text through Win32 DrawText on a DC taken from a GDI+ Graphics,
 * so measured widths match drawn widths. GdiFontCache owns the HFONTs made from Font objects and
 * frees them only in Remove or Clear, while GdiText borrows them for each call. GdiText takes the
 * DC on first use and holds it until Release or Dispose, which undo the state saved when the DC
 * was taken.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FileAuthorityDesigner.Xlsx
{
	/// <summary>
	/// DrawText に渡す HFONT のキャッシュ。
	/// </summary>
	/// <remarks>
	/// Font.ToHfont で作った HFONT を Font ごとに保持し、描画のたびに作り直さないようにする。
	/// </remarks>
	internal sealed class GdiFontCache
	{
		/// <summary>
		/// Font ごとにキャッシュした HFONT
		/// </summary>
		private readonly Dictionary<Font, IntPtr> m_fonts = new Dictionary<Font, IntPtr>();

		/// <summary>
		/// Font に対応する HFONT を返す。
		/// </summary>
		public IntPtr Get(Font font)
		{
			IntPtr hfont;
			// A font not seen before gets a new HFONT, which stays owned by the cache until Remove
			// or Clear deletes it, so callers must not delete it themselves.
			if (!m_fonts.TryGetValue(font, out hfont))
			{
				hfont = font.ToHfont();
				m_fonts.Add(font, hfont);
			}
			return hfont;
		}

		/// <summary>
		/// Font に対応する HFONT を解放してキャッシュから除く。
		/// </summary>
		public void Remove(Font font)
		{
			IntPtr hfont;
			if (m_fonts.TryGetValue(font, out hfont))
			{
				GdiText.DeleteObject(hfont);
				m_fonts.Remove(font);
			}
		}

		/// <summary>
		/// 全ての HFONT を解放する
		/// </summary>
		public void Clear()
		{
			foreach (IntPtr hfont in m_fonts.Values)
			{
				// Deleting inside the loop does not change the dictionary, which is cleared only
				// after the loop.
				GdiText.DeleteObject(hfont);
			}
			m_fonts.Clear();
		}
	}

	/// <summary>
	/// GDI の DC を保持した文字列の計測と描画（DrawText）。<br/>
	/// 計測と描画は同じ DC（HFONT）を使うので、計測した幅と描画した幅は一致する。
	/// </summary>
	internal sealed class GdiText : IDisposable
	{
		/// <summary>
		/// Win32 の RECT
		/// </summary>
		private struct RECT
		{
			/// <summary>
			/// Field order matches the Win32 RECT layout that DrawTextW reads and writes by
			/// reference.
			/// </summary>
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int DrawTextW(IntPtr hdc, string lpchText, int cchText, ref RECT lprc, int format);

		[DllImport("gdi32.dll")]
		private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

		[DllImport("gdi32.dll")]
		internal static extern bool DeleteObject(IntPtr h);

		[DllImport("gdi32.dll")]
		private static extern int SetTextColor(IntPtr hdc, int color);

		[DllImport("gdi32.dll")]
		private static extern int SetBkMode(IntPtr hdc, int mode);

		[DllImport("gdi32.dll")]
		private static extern int SaveDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		private static extern bool RestoreDC(IntPtr hdc, int nSavedDC);

		[DllImport("gdi32.dll")]
		private static extern int IntersectClipRect(IntPtr hdc, int left, int top, int right, int bottom);

		[DllImport("gdi32.dll")]
		private static extern int SelectClipRgn(IntPtr hdc, IntPtr hrgn);

		/// <summary>
		/// 背景モード：透明 / DT_SINGLELINE、DT_NOPREFIX、DT_CALCRECT
		/// </summary>
		private const int TRANSPARENT = 1;
		private const int DT_SINGLELINE = 0x0020;
		private const int DT_NOPREFIX = 0x0800;
		private const int DT_CALCRECT = 0x0400;

		/// <summary>
		/// 描画時に呼び出し側のフラグから通す DT_* ビット（下位 16 ビットから DT_CALCRECT を除いたもの）
		/// </summary>
		private const int DT_MASK = 0xFBFF;

		private readonly Graphics m_g;
		private readonly GdiFontCache m_fonts;
		/// <summary>
		/// Zero means no DC is held, and Hdc and Release use it as that flag.
		/// </summary>
		private IntPtr m_hdc = IntPtr.Zero;
		/// <summary>
		/// Index from the SaveDC taken with the DC, so Release can undo the clip reset and
		/// background mode set there.
		/// </summary>
		private int m_nSaved;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public GdiText(Graphics g, GdiFontCache fonts)
		{
			m_g = g;
			m_fonts = fonts;
		}

		/// <summary>
		/// DC（最初に使うときに取る）
		/// </summary>
		private IntPtr Hdc
		{
			get
			{
				if (m_hdc == IntPtr.Zero)
				{
					// While the HDC is held the Graphics cannot be used for its own drawing, so
					// Release must come before further GDI+ calls on it.
					m_hdc = m_g.GetHdc();
					m_nSaved = SaveDC(m_hdc);
					// 前の描画で設定されたクリップが残らないように、クリップを初期化する
					SelectClipRgn(m_hdc, IntPtr.Zero);
					// A transparent background makes Draw paint only the glyphs over what is
					// already there.
					SetBkMode(m_hdc, TRANSPARENT);
				}
				return m_hdc;
			}
		}

		/// <summary>
		/// DC を解放する
		/// </summary>
		public void Release()
		{
			if (m_hdc != IntPtr.Zero)
			{
				// Restoring before ReleaseHdc hands the DC back in the state it had when taken.
				RestoreDC(m_hdc, m_nSaved);
				m_g.ReleaseHdc(m_hdc);
				m_hdc = IntPtr.Zero;
			}
		}

		/// <summary>
		/// DC を解放する
		/// </summary>
		public void Dispose()
		{
			Release();
		}

		/// <summary>
		/// DT_CALCRECT で文字列の描画幅を測る。
		/// </summary>
		public int MeasureWidth(string strText, Font font)
		{
			IntPtr hdc = Hdc;
			// The previous font is kept so the DC is left as it was after measuring.
			IntPtr hfontPrev = SelectObject(hdc, m_fonts.Get(font));
			RECT rect = new RECT();
			// With DT_CALCRECT nothing is drawn, and DrawText widens the zeroed rect to the text
			// extent. For example, Right becomes 42 for a 42-pixel string, so the method returns
			// 42. DT_NOPREFIX, as in Draw, keeps "&" counted as a character, so the widths agree.
			DrawTextW(hdc, strText, strText.Length, ref rect, DT_CALCRECT | DT_NOPREFIX | DT_SINGLELINE);
			SelectObject(hdc, hfontPrev);
			return rect.Right - rect.Left;
		}

		/// <summary>
		/// GDI の DC 上に文字列を 1 行で描画する（クリップ矩形の外は描かない）。
		/// </summary>
		public void Draw(string strText, Font font, Rectangle bounds, Rectangle clip, Color color, TextFormatFlags flags)
		{
			IntPtr hdc = Hdc;
			// This per-call save lets the RestoreDC in finally undo the clip, font and color set
			// below, even if a call throws, so the next Draw starts from the outer state.
			int nSaved = SaveDC(hdc);
			try
			{
				// Hdc reset the clip to none, so this limits drawing to clip even where bounds
				// reaches beyond it.
				IntersectClipRect(hdc, clip.Left, clip.Top, clip.Right, clip.Bottom);
				SelectObject(hdc, m_fonts.Get(font));
				SetTextColor(hdc, ColorTranslator.ToWin32(color));
				RECT rect = new RECT
				{
					Left = bounds.Left,
					Top = bounds.Top,
					Right = bounds.Right,
					Bottom = bounds.Bottom
				};
				// The mask drops DT_CALCRECT and any bits above 0xFFFF from the caller's flags, so
				// 0x10405 becomes 0x0005. Single-line and no-prefix are then forced, to match
				// MeasureWidth.
				DrawTextW(hdc, strText, strText.Length, ref rect, ((int)flags & DT_MASK) | DT_SINGLELINE | DT_NOPREFIX);
			}
			finally
			{
				RestoreDC(hdc, nSaved);
			}
		}
	}
}
