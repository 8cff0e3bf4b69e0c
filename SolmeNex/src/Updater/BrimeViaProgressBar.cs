/*
 * Draws a horizontal capsule-shaped progress bar in orange on white, in a control of fixed size.
 * Minimum and Maximum are clamped to 0..30000, and Value is accepted only inside their current
 * range. On each repaint, OnPaint reads all three values and calls CalculateRectangleWidth to size
 * the filled part. The Load handler, which InitializeComponent wires up, forces the control to the
 * same size the painting code assumes. Set Minimum and Maximum before Value, because a Value
 * outside the current range is dropped.
 */
using System;
using System.Windows.Forms;
using System.Runtime;
using System.Drawing;

namespace Updater
{
    public partial class BrimeViaProgressBar : UserControl
    {
        /// <summary>
        /// All three start at 0, so until Maximum is raised, any Value other than 0 is ignored.
        /// </summary>
        private int m_minimum;
        private int m_maximum;
        private int m_value;

        /// <summary>
        /// The setters clamp each end to these bounds on its own and never compare Minimum with
        /// Maximum.
        /// </summary>
        private static int MAX_VALUE = 30000;
        private static int MIN_VALUE = 0;
        /// <summary>
        /// Painting lays out against WIDTH rather than the control's actual width, which is why the
        /// Load handler pins the size to these values.
        /// </summary>
        private static int WIDTH = 350;
        private static int HEIGHT = 20;
        private static int MARGIN = 2;
        private static float ARC_WIDTH = 8;
        private static float ARC_HEIGHT = 6;
        private static float LEFTARC_STARTANGLE = 90;
        private static float LEFTARC_SWEEPANGLE = 180;
        private static float RIGHTARC_STARTANGLE = -90;
        private static float RIGHTARC_SWEEPANGLE = 180;
        private static float PEN_WIDTH = 1.7f;

        public int Minimum
        {
            get
            {
                return m_minimum;
            }
            set
            {
                if (value < MIN_VALUE) value = MIN_VALUE;
                if (value > MAX_VALUE) value = MAX_VALUE;
                m_minimum = value;
            }
        }

        public int Maximum
        {
            get
            {
                return m_maximum;
            }
            set
            {
                if (value < MIN_VALUE) value = MIN_VALUE;
                if (value > MAX_VALUE) value = MAX_VALUE;
                m_maximum = value;
            }
        }

        public int Value
        {
            get
            {
                return m_value;
            }
            set
            {
                // Out-of-range values are dropped rather than clamped, so the previous Value stays
                // in place.
                if (value >= Minimum && value <= Maximum)
                    m_value = value;
            }
        }

        public BrimeViaProgressBar()
        {
            InitializeComponent();
        }

        private float CalculateRectangleWidth()
        {
            // Integer arithmetic, truncated before the float conversion: Value 150, Maximum 300
            // gives 150 * 350 / 300 = 175. The fill follows the share of the range from Minimum
            // to Maximum; an empty range throws DivideByZeroException.
            return (((this.Value - this.Minimum) * WIDTH) / (this.Maximum - this.Minimum));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                base.OnPaint(e);

                Pen Pen = new Pen(Color.FromArgb(217, 118, 26), PEN_WIDTH);
                SolidBrush SolidBrush = new SolidBrush(Color.FromArgb(217, 118, 26));
                SolidBrush EmptyBrush = new SolidBrush(Color.FromArgb(255, 255, 255));

                lock (e.Graphics)
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    e.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    //Background surround for drawing emptiness
                    e.Graphics.FillPie(EmptyBrush, MARGIN, MARGIN, ARC_WIDTH, ARC_HEIGHT, LEFTARC_STARTANGLE, LEFTARC_SWEEPANGLE);
                    // The rectangle starts at the centre of the left cap, MARGIN + ARC_WIDTH / 2 =
                    // 6, and spans 350 - 12 = 338, so the shape covers x 2 to 348 and y 2 to 8.
                    e.Graphics.FillRectangle(EmptyBrush, MARGIN + (ARC_WIDTH / 2),
                        MARGIN, (WIDTH - ((MARGIN + (ARC_WIDTH / 2)) * 2)), ARC_HEIGHT);
                    e.Graphics.FillPie(EmptyBrush, WIDTH - (ARC_WIDTH + MARGIN), MARGIN, ARC_WIDTH, ARC_HEIGHT, RIGHTARC_STARTANGLE, RIGHTARC_SWEEPANGLE);

                    // Outline: two half-ellipse arcs joined by top and bottom lines, drawn over
                    // the white fill.
                    e.Graphics.DrawArc(Pen, MARGIN, MARGIN, ARC_WIDTH, ARC_HEIGHT, LEFTARC_STARTANGLE, LEFTARC_SWEEPANGLE);
                    e.Graphics.DrawArc(Pen, WIDTH - (ARC_WIDTH + MARGIN), MARGIN, ARC_WIDTH, ARC_HEIGHT, RIGHTARC_STARTANGLE, RIGHTARC_SWEEPANGLE);
                    e.Graphics.DrawLine(Pen, MARGIN + ARC_WIDTH / 2, MARGIN, WIDTH - (MARGIN + ARC_WIDTH / 2), MARGIN);
                    e.Graphics.DrawLine(Pen, MARGIN + ARC_WIDTH / 2, MARGIN + ARC_HEIGHT, WIDTH - (MARGIN + ARC_WIDTH / 2), MARGIN + ARC_HEIGHT);

                    // At Minimum no orange is drawn, so the left cap turns orange only once Value
                    // moves past Minimum.
                    if (this.Value > this.Minimum)
                    {
                        e.Graphics.FillPie(SolidBrush, MARGIN, MARGIN, ARC_WIDTH, ARC_HEIGHT, LEFTARC_STARTANGLE, LEFTARC_SWEEPANGLE);
                        // The same 12 is subtracted here as for the background: Value 150 of
                        // 0..300 gives 175 - 12 = 163, ending at x 169. At Maximum the width is
                        // 338, which reaches the right cap.
                        e.Graphics.FillRectangle(SolidBrush, MARGIN + (ARC_WIDTH / 2), MARGIN,
                            (CalculateRectangleWidth() - ((MARGIN + (ARC_WIDTH / 2)) * 2)), ARC_HEIGHT);

                        // The right cap is filled only at exactly Maximum, so a bar that is almost
                        // full still shows a white end.
                        if (this.Value == this.Maximum)
                        {
                            e.Graphics.FillPie(SolidBrush, WIDTH - (ARC_WIDTH + MARGIN), MARGIN, ARC_WIDTH, ARC_HEIGHT, RIGHTARC_STARTANGLE, RIGHTARC_SWEEPANGLE);
                        }
                    }
                }
                Pen.Dispose();
                SolidBrush.Dispose();
                EmptyBrush.Dispose();
            }
            catch (Exception ex)
            {
                // Any painting error, including a divide by zero in CalculateRectangleWidth, is
                // shown in a message box instead of propagating.
                MessageBox.Show(ex.Message);
            }
        }

        private void BrimeViaProgressBar_Load(object sender, EventArgs e)
        {
            // Reapplies the designer's 350 by 20, undoing any size the host set before the control
            // loaded.
            this.Width = WIDTH;
            this.Height = HEIGHT;
            this.ClientSize = this.Size;
            this.Visible = true;
        }
    }
}
