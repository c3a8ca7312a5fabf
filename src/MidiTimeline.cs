/*
 * Draws a seek line with a playhead and an optional repeat range, and turns input into requests
 * instead of moving itself. The host pushes state in through UpdatePosition. A left click raises
 * SeekRequested, and dragging at least four pixels raises RangeRequested with ordered endpoints.
 * Pressing within six pixels of a shown range edge drags that edge. Arrow, Home and End keys also
 * seek.
 */
namespace MmmStudio;

internal sealed class MidiTimeline : Control
{
	private const int PaddingX = 12, DragThreshold = 4;
	private double duration, position, start, end;
	private bool limited;
	private int? mouseDownX;
	private double anchor, movingEnd;
	private bool dragging;

	internal event Action<double>? SeekRequested;
	internal event Action<double, double>? RangeRequested;

	internal MidiTimeline()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
			ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
		TabStop = true;
		AccessibleRole = AccessibleRole.Slider;
		Cursor = Cursors.Hand;
	}

	internal void UpdatePosition(double duration, double position, double start, double end, bool limited)
	{
		// Skips the repaint when nothing changed, so repeated identical updates cost nothing.
		if (this.duration == duration && this.position == position && this.start == start &&
			this.end == end && this.limited == limited) return;
		this.duration = duration;
		this.position = position;
		this.start = start;
		this.end = end;
		this.limited = limited;
		Invalidate();
	}

	private int LineWidth => Math.Max(1, ClientSize.Width - PaddingX * 2);
	/// <summary>
	/// Example: a 224-pixel-wide control has a 200-pixel line, so at a duration of 100 s, 25 s maps
	/// to 12 + 50 = 62. With no duration, every time maps to the left end.
	/// </summary>
	private int X(double seconds) => PaddingX + (duration <= 0 ? 0 : (int)Math.Round(LineWidth * Math.Clamp(seconds / duration, 0, 1)));
	/// <summary>
	/// Inverse of X, clamped to 0..duration so clicks in the padding hit the ends.
	/// </summary>
	private double TimeAt(int x) => duration * Math.Clamp(( x - PaddingX ) / (double)LineWidth, 0, 1);

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		int y = Height / 2;
		using SolidBrush line = new(Enabled ? Color.FromArgb(186, 199, 215) : SystemColors.ControlDark);
		using SolidBrush range = new(Color.FromArgb(173, 207, 245));
		using SolidBrush accent = new(Ui.Accent);
		e.Graphics.FillRectangle(line, PaddingX, y - 3, LineWidth, 6);
		if (dragging || limited)
		{
			// While dragging, the live selection is drawn in place of the stored range.
			int left = X(dragging ? Math.Min(anchor, movingEnd) : start);
			int right = X(dragging ? Math.Max(anchor, movingEnd) : end);
			e.Graphics.FillRectangle(range, left, y - 7, Math.Max(1, right - left), 14);
			e.Graphics.FillRectangle(accent, left - 3, y - 10, 6, 20);
			e.Graphics.FillRectangle(accent, right - 3, y - 10, 6, 20);
		}
		int x = X(position);
		e.Graphics.FillRectangle(Enabled ? Brushes.Black : SystemBrushes.GrayText, x - 1, y - PaddingX, 3, PaddingX * 2);
		if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		if (e.Button != MouseButtons.Left || duration <= 0) return;
		Focus();
		mouseDownX = e.X;
		anchor = movingEnd = TimeAt(e.X);
		if (limited)
		{
			int startDistance = Math.Abs(e.X - X(start));
			int endDistance = Math.Abs(e.X - X(end));
			if (Math.Min(startDistance, endDistance) <= 6)
			{
				bool selectStart = startDistance <= endDistance;
				// The edge not grabbed becomes the anchor, so dragging moves the grabbed one.
				anchor = selectStart ? end : start;
				movingEnd = selectStart ? start : end;
			}
		}
		Capture = true;
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (mouseDownX is not int down) return;
		// Movement under DragThreshold keeps the press a click, so a slight wobble still seeks.
		if (!dragging && Math.Abs(e.X - down) < DragThreshold) return;
		dragging = true;
		movingEnd = TimeAt(e.X);
		Invalidate();
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		if (e.Button != MouseButtons.Left || mouseDownX is null) return;
		// Read before ClearDrag resets it.
		bool selecting = dragging;
		ClearDrag();
		Capture = false;
		double released = TimeAt(e.X);
		if (selecting) RangeRequested?.Invoke(Math.Min(anchor, released), Math.Max(anchor, released));
		else SeekRequested?.Invoke(released);
	}

	protected override void OnMouseCaptureChanged(EventArgs e)
	{
		base.OnMouseCaptureChanged(e);
		// Losing capture mid-drag cancels the drag without raising either event.
		if (!Capture) ClearDrag();
	}

	private void ClearDrag()
	{
		mouseDownX = null;
		dragging = false;
		Invalidate();
	}

	protected override bool IsInputKey(Keys keyData)
	{
		Keys key = keyData & Keys.KeyCode;
		// Claiming these keys keeps them from moving focus, so they reach OnKeyDown.
		return key is Keys.Left or Keys.Right or Keys.Home or Keys.End || base.IsInputKey(keyData);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// Left and Right step one second, or five with Shift. Home and End jump to the stored
		// range ends.
		double? requested = e.KeyCode switch
		{
			Keys.Left => position - (e.Shift ? 5 : 1),
			Keys.Right => position + (e.Shift ? 5 : 1),
			Keys.Home => start,
			Keys.End => end,
			_ => null
		};
		if (requested is not double seconds) return;
		SeekRequested?.Invoke(seconds);
		e.SuppressKeyPress = true;
	}

	protected override void OnGotFocus(EventArgs e)
	{
		base.OnGotFocus(e);
		// Repaints to show or hide the focus rectangle.
		Invalidate();
	}

	protected override void OnLostFocus(EventArgs e)
	{
		base.OnLostFocus(e);
		Invalidate();
	}
}
