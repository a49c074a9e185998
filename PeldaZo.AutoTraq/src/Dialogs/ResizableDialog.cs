/*
 * A WinForms base dialog that zooms its font with Ctrl+minus, Ctrl+plus and Ctrl+0 while the
 * window is in normal state, and shows a percentage label that a timer hides about three seconds
 * after the last zoom. On first load it records the form's size, minimum and maximum sizes, its
 * font size, and the size of every nested Button. Each zoom rebuilds the font from the recorded
 * size times FontMultiplier. When AutoScaleMode is None or Dpi, it also rescales the form bounds
 * and those buttons from the recorded values, so repeated zooms never compound rounding.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PeldaZo.AutoTraq.Dialogs
{
	public class ResizableDialog: Form
	{
		private Size _originalFormSize;
		private Size _originalFormMinimumSize;
		private Size _originalFormMaximumSize;
		private Label _lblSize;
		private Timer _tmrResizeLabel;
		private float _originalFontSize = 9.75f;
		private bool _isLoaded;
		private DateTime _timeLastResized = DateTime.Now;

		/// <summary>
		/// Holds only Buttons, keyed by control; Add throws on a duplicate key, so the scan must
		/// run once, which the _isLoaded guard in OnLoad ensures.
		/// </summary>
		private Dictionary<Control, Size> _controls = new Dictionary<Control, Size>();

		protected ResizableDialog()
		{
			this.FontMultiplier = 1.0f;
			_lblSize = new Label();
			_lblSize.Location = new Point(0, 0);
			_lblSize.Text = "100%";
			_lblSize.AutoSize = true;
			_lblSize.Padding = new Padding(3);
			_lblSize.BackColor = Color.WhiteSmoke;
			_lblSize.ForeColor = Color.Black;
			_lblSize.Visible = false;

			_tmrResizeLabel = new Timer();
			_tmrResizeLabel.Interval = 200;
			_tmrResizeLabel.Tick += new EventHandler(_tmrResizeLabel_Tick);
			// The timer runs for the life of the form and just polls whether the label should be
			// hidden.
			_tmrResizeLabel.Start();
		}

		private void SaveOriginalControlSizes(Control topControl)
		{
			foreach(Control c in topControl.Controls)
			{
				if(c is Button)
				{
					_controls.Add(c, c.Size);
				}
				SaveOriginalControlSizes(c);
			}
		}

		private void UpdateControlSizes(Control topControl)
		{
			foreach(var pair in _controls)
			{
				Size originalSize = pair.Value;
				// Scales from the recorded size, not the current one: a 75x23 button at 1.21
				// becomes 90x27, because the cast truncates.
				pair.Key.Size = new Size((int)(originalSize.Width * this.FontMultiplier)
					, (int)(originalSize.Height * this.FontMultiplier));
			}
		}

		private void _tmrResizeLabel_Tick(object sender, EventArgs e)
		{
			if(_lblSize.Visible == true)
			{
				// With 200 ms ticks, the label disappears between 3 and about 3.2 seconds after
				// the last zoom key.
				if((DateTime.Now - _timeLastResized).TotalSeconds
					> 3)
				{
					_lblSize.Visible = false;
				}
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			if(_isLoaded == false)
			{
				_originalFormSize = this.Size;
				_originalFormMinimumSize = this.MinimumSize;
				_originalFormMaximumSize = this.MaximumSize;
				_originalFontSize = this.Font.Size;
				SaveOriginalControlSizes(this);
				// Rebuilds the font at the recorded size; bounds are rescaled with the current
				// FontMultiplier.
				SetFonts(_originalFontSize);
				this.Controls.Add(_lblSize);
				_isLoaded = true;
			}

			base.OnLoad(e);
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if(this.WindowState == FormWindowState.Normal)
			{
				if(keyData == (Keys.OemMinus | Keys.Control))
				{
					// Each press multiplies by 0.909, with a floor of 0.5; from 1.0 this gives
					// 0.909, shown as "90%" since the cast truncates.
					this.FontMultiplier = Math.Max(this.FontMultiplier * 0.909f, 0.5f);
					_lblSize.Text = ((int)(this.FontMultiplier * 100)).ToString() + "%";
					_timeLastResized = DateTime.Now;
					_lblSize.Visible = true;
					_lblSize.BringToFront();
					SetFonts(_originalFontSize * this.FontMultiplier);
				}
				else if(keyData == (Keys.Oemplus | Keys.Control))
				{
					// Each press multiplies by 1.1, with a ceiling of 2; from 1.0 this gives 1.1,
					// shown as "110%".
					this.FontMultiplier = Math.Min(this.FontMultiplier * 1.1f, 2f);
					_lblSize.Text = ((int)(this.FontMultiplier * 100)).ToString() + "%";
					_timeLastResized = DateTime.Now;
					_lblSize.Visible = true;
					_lblSize.BringToFront();
					SetFonts(_originalFontSize * this.FontMultiplier);
				}
				else if(keyData == (Keys.Control|Keys.NumPad0)
					|| keyData == (Keys.Control | Keys.D0))
				{
					this.FontMultiplier = 1.0f;
					_timeLastResized = DateTime.Now;
					_lblSize.Text = "100%";
					_lblSize.Visible = true;
					_lblSize.BringToFront();
					SetFonts(_originalFontSize * this.FontMultiplier);
				}
			}
			// The zoom keys are still passed to the base class rather than being marked handled
			// here.
			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected virtual void SetFonts(float baseFontSize)
		{
			this.Font = new Font(this.Font.FontFamily, baseFontSize);
			if(this.AutoScaleMode == AutoScaleMode.None || this.AutoScaleMode == AutoScaleMode.Dpi)
			{
			// When growing, MaximumSize is raised before Size and MinimumSize after; when
			// shrinking, the order is reversed, so the new Size is never clamped by a stale limit.
			// A limit of 0x0 means none and is left unset.
			if(this.FontMultiplier > 1)
			{
				if(_originalFormMaximumSize.Width != 0 || _originalFormMaximumSize.Height != 0)
				{
					this.MaximumSize = new Size((int)(_originalFormMaximumSize.Width * this.FontMultiplier)
						, (int)(_originalFormMaximumSize.Height * this.FontMultiplier));
				}
				this.Size = new Size((int)(_originalFormSize.Width * this.FontMultiplier)
					, (int)(_originalFormSize.Height * this.FontMultiplier));
				if(_originalFormMinimumSize.Width != 0 || _originalFormMinimumSize.Height != 0)
				{
					this.MinimumSize = new Size((int)(_originalFormMinimumSize.Width * this.FontMultiplier)
						, (int)(_originalFormMinimumSize.Height * this.FontMultiplier));
				}
			}
			else
			{
				if(_originalFormMinimumSize.Width != 0 || _originalFormMinimumSize.Height != 0)
				{
					this.MinimumSize = new Size((int)(_originalFormMinimumSize.Width * this.FontMultiplier)
						, (int)(_originalFormMinimumSize.Height * this.FontMultiplier));
				}
				this.Size = new Size((int)(_originalFormSize.Width * this.FontMultiplier)
					, (int)(_originalFormSize.Height * this.FontMultiplier));
				if(_originalFormMaximumSize.Width != 0 || _originalFormMaximumSize.Height != 0)
				{
					this.MaximumSize = new Size((int)(_originalFormMaximumSize.Width * this.FontMultiplier)
						, (int)(_originalFormMaximumSize.Height * this.FontMultiplier));
				}
			}

			// Only the recorded Buttons are resized; other controls follow the font alone.
			UpdateControlSizes(this);
			}
		}

		/// <summary>
		/// The zoom ratio applied to all recorded sizes; the keys keep it between 0.5 and 2.
		/// </summary>
		public float FontMultiplier { get; protected set; }
	}
}
