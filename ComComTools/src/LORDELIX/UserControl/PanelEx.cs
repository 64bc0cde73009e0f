/*
 * Paints an optional extra border on a panel, either single-colour lines on any chosen sides or a
 * three-dimensional Windows border, and repaints whenever a border property changes. The custom
 * border is drawn only when the panel's own BorderStyle is None and at least one side is selected,
 * so it never stacks on the built-in border.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LORDELIX.UserControl
{
	public class PanelEx : Panel
	{
		[DefaultValue(true)]
		[Description("指定边框是否为单色模式。false代表三维模式")]
		public bool BorderIsSingleMode
		{
			get
			{
				return this.borderIsSingleMode;
			}
			set
			{
				// An equal value returns early to skip a needless repaint; any real change calls
				// Invalidate so OnPaint redraws with the new setting.
				if (this.borderIsSingleMode == value)
				{
					return;
				}
				this.borderIsSingleMode = value;
				this.Invalidate();
			}
		}

		[DefaultValue(typeof(Color), "Black")]
		[Description("边框颜色。仅当边框为单色模式时有效")]
		public Color BorderColor
		{
			get
			{
				return this.borderColor;
			}
			set
			{
				if (this.borderColor == value)
				{
					return;
				}
				this.borderColor = value;
				this.Invalidate();
			}
		}

		[DefaultValue(Border3DStyle.Etched)]
		[Description("边框三维样式。仅当边框为三维模式时有效")]
		public Border3DStyle Border3DStyle
		{
			get
			{
				return this.border3DStyle;
			}
			set
			{
				if (this.border3DStyle == value)
				{
					return;
				}
				this.border3DStyle = value;
				this.Invalidate();
			}
		}

		[DefaultValue(ToolStripStatusLabelBorderSides.None)]
		[Description("边框位置。可自由启用各个方位的边框")]
		public ToolStripStatusLabelBorderSides BorderSide
		{
			get
			{
				return this.borderSide;
			}
			set
			{
				if (this.borderSide == value)
				{
					return;
				}
				this.borderSide = value;
				this.Invalidate();
			}
		}

		/// <summary>
		/// These field values match the DefaultValue attributes, so the designer treats an
		/// untouched panel as having default border settings.
		/// </summary>
		public PanelEx()
		{
			this.borderIsSingleMode = true;
			this.borderColor = Color.Black;
			this.border3DStyle = Border3DStyle.Etched;
			this.borderSide = ToolStripStatusLabelBorderSides.None;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// The built-in border wins: with BorderStyle set to FixedSingle or Fixed3D, or with no
			// side chosen, nothing extra is painted.
			if (this.BorderStyle != BorderStyle.None || this.BorderSide == ToolStripStatusLabelBorderSides.None)
			{
				return;
			}
			// The paint event owns its Graphics, so it is used here but not disposed.
			Graphics g = e.Graphics;
			{
				if (this.BorderIsSingleMode)
				{
					using (Pen pen = new Pen(this.BorderColor))
					{
						if (this.BorderSide == ToolStripStatusLabelBorderSides.All)
						{
							// Width - 1 and Height - 1 keep the one-pixel lines inside the
							// control; on a 100 x 50 panel the rectangle runs from 0,0 to 99,49.
							g.DrawRectangle(pen, 0, 0, base.Width - 1, base.Height - 1);
						}
						else
						{
							// Each side flag is tested separately, so a combination such as Top |
							// Left draws exactly those two lines.
							if ((this.BorderSide & ToolStripStatusLabelBorderSides.Top) == ToolStripStatusLabelBorderSides.Top)
							{
								g.DrawLine(pen, 0, 0, base.Width - 1, 0);
							}
							if ((this.BorderSide & ToolStripStatusLabelBorderSides.Right) == ToolStripStatusLabelBorderSides.Right)
							{
								g.DrawLine(pen, base.Width - 1, 0, base.Width - 1, base.Height - 1);
							}
							if ((this.BorderSide & ToolStripStatusLabelBorderSides.Bottom) == ToolStripStatusLabelBorderSides.Bottom)
							{
								g.DrawLine(pen, 0, base.Height - 1, base.Width - 1, base.Height - 1);
							}
							if ((this.BorderSide & ToolStripStatusLabelBorderSides.Left) == ToolStripStatusLabelBorderSides.Left)
							{
								g.DrawLine(pen, 0, 0, 0, base.Height - 1);
							}
						}
					}
				}
				else
				{
					// The side flags are cast directly to Border3DSide, which relies on both enums
					// using the same bits for Left, Top, Right and Bottom.
					ControlPaint.DrawBorder3D(g, base.ClientRectangle, this.Border3DStyle, (Border3DSide)this.BorderSide);
				}
			}
		}

		private Color borderColor;

		private Border3DStyle border3DStyle;

		private ToolStripStatusLabelBorderSides borderSide;

		private bool borderIsSingleMode;
	}
}
