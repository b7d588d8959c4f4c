/*
 * Two owner-drawn Windows Forms gauges. Each setter stores its value and calls Invalidate, so the
 * next OnPaint redraws from the fields, and ResizeRedraw repaints on a resize too. AnalogMeter
 * turns a value into an angle with AngleOf, which places both the eleven scale marks and the
 * needle. TripMeter fills a bar with value over range. Neither clamps the stored value, only where
 * it is drawn, so the printed number can lie outside the scale.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Fenreza {
    /// <summary>
    /// A round gauge: a 270 degree scale from the minimum to the maximum with eleven marks, the
    /// units in the middle and a needle at the value. Values outside the range pin the needle to
    /// the end of the scale.
    /// </summary>
    public class AnalogMeter : Control {
        private string units = "";
        private float minValue = 0;
        private float maxValue = 100;
        private float value = 0;

        public AnalogMeter() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public void SetUnits(string theUnits) {
            units = theUnits;
            Invalidate();
        }

        /// <summary>
        /// No order is checked. With min equal to max, every value draws at the start of the scale.
        /// With min above max, AngleOf still clamps correctly, but the labels then fall as they go
        /// clockwise.
        /// </summary>
        public void SetRange(float min, float max) {
            minValue = min;
            maxValue = max;
            Invalidate();
        }

        public void SetValue(float theValue) {
            value = theValue;
            Invalidate();
        }

        // The scale starts at 135 degrees (lower left) and turns clockwise through 270 degrees.
        private double AngleOf(float theValue) {
            // Example with the range 0 to 100: 25 gives fraction 0.25 and 135 + 67.5 = 202.5
            // degrees. -10 clamps to 0, giving 135 degrees, and 150 clamps to 1, giving 405
            // degrees, the same direction as 45 (lower right). Screen y grows downward, so growing
            // angles turn clockwise.
            float span = maxValue - minValue;
            float fraction = span == 0 ? 0 : (theValue - minValue) / span;
            fraction = Math.Max(0, Math.Min(1, fraction));
            return (135 + 270 * fraction) * Math.PI / 180;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            // Two pixels are taken off so the one-pixel outline of the dial stays inside the
            // control's smaller side.
            int size = Math.Min(Width, Height) - 2;
            float radius = size / 2f;
            PointF centre = new PointF(Width / 2f, Height / 2f);
            g.FillEllipse(Brushes.White, centre.X - radius, centre.Y - radius, size, size);
            g.DrawEllipse(Pens.Black, centre.X - radius, centre.Y - radius, size, size);
            // The font grows with the dial but never goes below 6 points.
            using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(6, radius / 14)))
            using (StringFormat centred = new StringFormat()) {
                centred.Alignment = StringAlignment.Center;
                centred.LineAlignment = StringAlignment.Center;
                for (int i = 0; i <= 10; i++) {
                    // i from 0 to 10 gives eleven evenly spaced values with both ends included;
                    // for 0 to 100 they are 0, 10, …, 100. Each gets a tick from 85 to 95 per cent
                    // of the radius and a label at 70 per cent.
                    float markValue = minValue + i * (maxValue - minValue) / 10;
                    double angle = AngleOf(markValue);
                    float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
                    g.DrawLine(Pens.Black, centre.X + cos * radius * 0.85f, centre.Y + sin * radius * 0.85f,
                               centre.X + cos * radius * 0.95f, centre.Y + sin * radius * 0.95f);
                    g.DrawString(markValue.ToString("0.#"), font, Brushes.Black,
                                 centre.X + cos * radius * 0.7f, centre.Y + sin * radius * 0.7f, centred);
                }
                g.DrawString(units, font, Brushes.Black, centre.X, centre.Y + radius * 0.35f, centred);
                g.DrawString(value.ToString("0.#"), font, Brushes.Black, centre.X, centre.Y + radius * 0.55f, centred);
            }
            double needle = AngleOf(value);
            // The needle reaches 80 per cent of the radius, inside the ticks, and is at least 2
            // pixels wide. The hub disc drawn last covers its root.
            using (Pen needlePen = new Pen(Color.Red, Math.Max(2, radius / 40))) {
                g.DrawLine(needlePen, centre, new PointF(centre.X + (float)Math.Cos(needle) * radius * 0.8f,
                                                        centre.Y + (float)Math.Sin(needle) * radius * 0.8f));
            }
            g.FillEllipse(Brushes.Black, centre.X - 5, centre.Y - 5, 10, 10);
        }
    }

    /// <summary>
    /// The trip meter: a bar that shows the trip energy against its range, with the value in
    /// text. A value past the range fills the bar.
    /// </summary>
    public class TripMeter : Control {
        private int range = 10;
        private float value = 0;

        public TripMeter() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public void SetRange(int theRange) {
            range = theRange;
            Invalidate();
        }

        public void SetValue(float theValue) {
            value = theValue;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(Color.White);
            // A range at or below zero leaves the bar empty rather than dividing by zero.
            // Otherwise a value of 2.5 with range 10 fills a quarter of the width, and a negative
            // value draws no bar.
            float fraction = range <= 0 ? 0 : Math.Max(0, Math.Min(1, value / range));
            g.FillRectangle(Brushes.SteelBlue, 0, 0, (Width - 1) * fraction, Height - 1);
            g.DrawRectangle(Pens.Black, 0, 0, Width - 1, Height - 1);
            using (StringFormat centred = new StringFormat()) {
                centred.Alignment = StringAlignment.Center;
                centred.LineAlignment = StringAlignment.Center;
                g.DrawString(value.ToString("F2") + " / " + range + " kWh", Font, Brushes.Black,
                             new RectangleF(0, 0, Width, Height), centred);
            }
        }
    }
}
