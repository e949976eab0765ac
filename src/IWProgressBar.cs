/*
 * Shows progress in a borderless, partly opaque form that draws its own bar instead of using a
 * stock progress control. OnPaint fills a share of the client area equal to ActiveValue divided by
 * Maximum, then draws a border with dark top and left edges and white bottom and right edges. The
 * ActiveValue setter clamps the value into 0..Maximum and repaints only the strip between the old
 * and new bar ends. Changing Maximum, ProgressBarColor or the size repaints the whole form.
 * ShowMessage writes text into a label over the bar.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.IWExportToRevit
{
    public class IWProgressBar : System.Windows.Forms.Form
    {
        /// <summary>
        /// The bar starts empty, at 0 out of 100.
        /// </summary>
        int m_max = 100;
        int m_activeValue = 0;

        public IWProgressBar()
        {
            InitializeComponent();
            // A transparent label background lets the painted bar show behind the message text.
            m_message.BackColor = Color.Transparent;
        }

        public void ShowMessage(string text)
        {
            m_message.Text = text;
        }

        protected override void OnResize(System.EventArgs e)
        {
            base.OnResize(e);
            // The bar's pixel width depends on ClientRectangle, so after a resize the whole form
            // must be repainted.
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (SolidBrush br = new SolidBrush(m_barColor))
            {
                // For example, 25 of 100 gives 0.25, so a 400-pixel client area becomes a
                // 100-pixel bar.
                float percent = (float)m_activeValue / (float)m_max;

                Rectangle rec = this.ClientRectangle;
                // The cast truncates, so fractional pixels are dropped and the bar never draws
                // past the client width.
                rec.Width = (int)(rec.Width * percent);

                g.FillRectangle(br, rec);

                // The border is drawn after the fill so it stays on top of the bar.
                this.Draw3DBorder(g);
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int Maximum
        {
            get
            {
                return m_max;
            }
            set
            {
                m_max = value;

                // Lowering Maximum below the current value pulls the value down, which keeps the
                // fill fraction at or below 1.
                if (m_activeValue > m_max)
                {
                    // Avoid overflow
                    m_activeValue = m_max;
                }

                // Invalidate the control to get a repaint
                this.Invalidate();
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ActiveValue
        {
            get
            {
                return m_activeValue;
            }

            set
            {
                // The previous value is kept so the old bar end can be found and only the changed
                // strip redrawn.
                int oldActualValue = m_activeValue;

                // Make sure value is not out of bounds
                if (value < 0)
                {
                    m_activeValue = 0;
                }
                else if (value > m_max)
                {
                    m_activeValue = m_max;
                }
                else
                {
                    m_activeValue = value;
                }


                // Set current value bar rectangle
                Rectangle rectangleActual = this.ClientRectangle;
                // Both rectangles start as the full client area, and only their widths are then
                // scaled.
                Rectangle rectangleOld = this.ClientRectangle;

                // With a 400-pixel width and Maximum 100, going from 25 to 40 gives an old width
                // of 100 and a new width of 160.
                float percent = (float)m_activeValue / (float)m_max;
                rectangleActual.Width = (int)(rectangleActual.Width * percent);

                percent = (float)oldActualValue / (float)m_max;
                rectangleOld.Width = (int)(rectangleOld.Width * percent);

                // Invalidate with respect to values

                Rectangle rectBetween = new Rectangle();
                // In the example above, the strip starts at X=100 and is 60 wide. If the value
                // shrinks, the strip runs from the new end to the old end. Equal widths give a
                // zero-width strip.
                if (rectangleActual.Width > rectangleOld.Width)
                {
                    // Draw over top of active bar
                    rectBetween.X = rectangleOld.Size.Width;
                    rectBetween.Width = rectangleActual.Width - rectangleOld.Width;
                }
                else
                {
                    // Draw over top of old bar if smaller
                    rectBetween.X = rectangleActual.Size.Width;
                    rectBetween.Width = rectangleOld.Width - rectangleActual.Width;
                }
                // The strip covers the full form height, so the border lines crossing it are
                // repainted too.
                rectBetween.Height = this.Height;

                // Only this strip is invalidated. The next OnPaint refills the bar up to the new
                // width and the background beyond it shows through.
                this.Invalidate(rectBetween);
            }
        }

        /// <summary>
        /// ARGB color with a partial alpha, so the bar is blended over the gray background.
        /// </summary>
        private Color m_barColor = Color.FromArgb(98, 0, 162, 232);
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color ProgressBarColor
        {
            get
            {
                return m_barColor;
            }
            set
            {
                m_barColor = value;
                this.Invalidate();
            }
        }

        private void Draw3DBorder(Graphics g)
        {
            // The stock pen width is used to pull the right and bottom lines inside the client
            // area so they stay visible.
            int PenWidth = (int)Pens.White.Width;

            g.DrawLine(Pens.DarkGray,
                new Point(this.ClientRectangle.Left, this.ClientRectangle.Top),
                new Point(this.ClientRectangle.Width - PenWidth, this.ClientRectangle.Top));
            g.DrawLine(Pens.DarkGray,
                new Point(this.ClientRectangle.Left, this.ClientRectangle.Top),
                new Point(this.ClientRectangle.Left, this.ClientRectangle.Height - PenWidth));

            g.DrawLine(Pens.White,
                new Point(this.ClientRectangle.Left, this.ClientRectangle.Height - PenWidth),
                new Point(this.ClientRectangle.Width - PenWidth, this.ClientRectangle.Height - PenWidth));
            g.DrawLine(Pens.White,
                new Point(this.ClientRectangle.Width - PenWidth, this.ClientRectangle.Top),
                new Point(this.ClientRectangle.Width - PenWidth, this.ClientRectangle.Height - PenWidth));
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Standard designer dispose pattern: owned components are released only when disposing
            // explicitly.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the message label and applies size and placement from the form's resources. It
        /// also sets the borderless, taskbar-hidden, 90% opacity look.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IWProgressBar));
            this.m_message = new System.Windows.Forms.Label();
            this.SuspendLayout();
            //
            // m_message
            //
            resources.ApplyResources(this.m_message, "m_message");
            this.m_message.Name = "m_message";
            //
            // IWProgressBar
            //
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Gray;
            this.ControlBox = false;
            this.Controls.Add(this.m_message);
            this.ForeColor = System.Drawing.SystemColors.Control;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "IWProgressBar";
            this.Opacity = 0.9D;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Message label that ShowMessage writes to, created in InitializeComponent.
        /// </summary>
        private global::System.Windows.Forms.Label m_message;
    }
}
