/*
 * Form base class that turns on double-buffered owner painting with full redraw on resize, and
 * applies the theme's font and colors.
 */
namespace RalmeTo.UI;


internal class BufferedForm : Form
{
	public BufferedForm()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
		Font = ModernTheme.Font(9.5f, FontStyle.Regular);
		BackColor = ModernTheme.Background;
		ForeColor = ModernTheme.Text;
	}
}
