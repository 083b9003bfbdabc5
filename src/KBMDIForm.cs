/*
 * Adds a Ctrl+mouse-wheel window switcher to an MDI parent form. The constructor hooks the wheel
 * event of the MdiClient and sizes the switcher from the primary monitor width. The first
 * Ctrl+wheel turn snapshots every child into a grid of thumbnails on a panel, with a caption label
 * above it. Later turns move the highlighted thumbnail, whose index in the panel matches the
 * child's index in MdiChildren. Releasing Ctrl raises KeyUp, which activates the highlighted
 * child, takes the panel and label off the form and resets intFocusedPicID to -1.
 */
namespace KBAdvancedAltTab
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class KBMDIForm : Form
    {
        /// <summary>
        /// Holds -1 while the switcher is closed, and KeyUp then ignores key releases; otherwise it
        /// is the index of the highlighted thumbnail, which is also the index of its child in
        /// MdiChildren.
        /// </summary>
        private int intFocusedPicID = -1;
        /// <summary>
        /// These three values are the layout used when the monitor width matches no case in
        /// InitializeAdvancedAltTab.
        /// </summary>
        private Size sizeAdvAltTabPanel = new Size(330, 240);
        private Size sizeAdvAltTabPic = new Size(0x5f, 0x48);
        private int intPreviewPicCountInRow = 3;
        /// <summary>
        /// The panel and label are created once and reused: each opening adds them to the form's
        /// Controls, and each Ctrl release removes them.
        /// </summary>
        private Panel pnlAdvancedAltTab = new Panel();
        private Label lblSelectedChildCaption = new Label();

        public KBMDIForm()
        {
            this.InitializeComponent();
            // InitializeComponent must run first, because setting IsMdiContainer is what puts the
            // MdiClient into Controls; otherwise no handler is attached.
            foreach (Control control in base.Controls)
            {
                if (control is MdiClient)
                {
                    control.MouseWheel += new MouseEventHandler(this.MdiClient_MouseWheel);
                    break;
                }
            }

            this.InitializeAdvancedAltTab(true);
        }

        private void InitializeAdvancedAltTab(bool enabled)
        {
            // Passing false changes nothing, so the field defaults stay in place.
            if (enabled)
            {
                this.lblSelectedChildCaption.Font = new Font(FontFamily.GenericSansSerif, 30f);
                this.lblSelectedChildCaption.AutoSize = false;
                this.lblSelectedChildCaption.TextAlign = ContentAlignment.MiddleCenter;
                // The 800 and 1024 cases repeat the defaults, and any other width keeps them as
                // well.
                switch (SystemInformation.PrimaryMonitorSize.Width)
                {
                    case 800:
                        this.sizeAdvAltTabPanel = new Size(330, 240);
                        this.intPreviewPicCountInRow = 3;
                        this.sizeAdvAltTabPic = new Size(0x5f, 0x48);
                        break;

                    case 1024:
                        this.sizeAdvAltTabPanel = new Size(330, 240);
                        this.intPreviewPicCountInRow = 3;
                        this.sizeAdvAltTabPic = new Size(0x5f, 0x48);
                        break;

                    case 1280:
                        this.sizeAdvAltTabPanel = new Size(430, 300);
                        this.sizeAdvAltTabPic = new Size(0x5f, 0x48);
                        this.intPreviewPicCountInRow = 3;
                        break;

                    case 1440:
                        this.sizeAdvAltTabPanel = new Size(430, 300);
                        this.sizeAdvAltTabPic = new Size(0x5f, 0x48);
                        this.intPreviewPicCountInRow = 4;
                        break;

                    case 1600:
                        this.sizeAdvAltTabPanel = new Size(430, 300);
                        this.sizeAdvAltTabPic = new Size(0x5f, 0x48);
                        this.intPreviewPicCountInRow = 4;
                        break;

                    case 1680:
                        this.sizeAdvAltTabPanel = new Size(430, 300);
                        this.sizeAdvAltTabPic = new Size(0x5f, 0x48);
                        this.intPreviewPicCountInRow = 4;
                        break;
                }

                this.pnlAdvancedAltTab.Size = this.sizeAdvAltTabPanel;
                // The label spans the panel's width and is 50 pixels tall, which lets the wheel
                // handler place it directly above the panel.
                this.lblSelectedChildCaption.Size = new Size(this.sizeAdvAltTabPanel.Width, 50);
                this.lblSelectedChildCaption.BackColor = SystemColors.ControlDark;
            }
        }

        private void MdiClient_MouseWheel(object sender, MouseEventArgs e)
        {
            if (base.MdiChildren.Length > 0)
            {
                // Only Ctrl on its own matches: Ctrl+Shift yields a different Keys value, so that
                // wheel turn is ignored.
                if (ModifierKeys == Keys.Control)
                {
                    // If the panel is not on the form, the switcher is closed and this turn opens
                    // it; while it stays open, later turns take the else branch.
                    if (!this.Contains(this.pnlAdvancedAltTab))
                    {
                        // The last opening's thumbnails and their snapshots are released first.
                        for (int i = this.pnlAdvancedAltTab.Controls.Count - 1; i >= 0; i--)
                        {
                            (this.pnlAdvancedAltTab.Controls[i] as PictureBox).Image.Dispose();
                            // Walking from the end keeps the remaining indexes valid, because a
                            // disposed control leaves its parent's collection.
                            this.pnlAdvancedAltTab.Controls[i].Dispose();
                        }

                        this.pnlAdvancedAltTab.Controls.Clear();
                        // The panel is centred on the form's outer size. For example, with an
                        // 856-wide form and a 330-wide panel, X is 428 - 165 = 263.
                        this.pnlAdvancedAltTab.Location = new Point((base.Width / 2) - (this.pnlAdvancedAltTab.Width / 2), (base.Height / 2) - (this.pnlAdvancedAltTab.Height / 2));
                        this.lblSelectedChildCaption.Location = new Point(this.pnlAdvancedAltTab.Location.X, this.pnlAdvancedAltTab.Location.Y - this.lblSelectedChildCaption.Height);
                        this.pnlAdvancedAltTab.BorderStyle = BorderStyle.Fixed3D;
                        this.pnlAdvancedAltTab.AutoScroll = true;
                        int column = 0;
                        int row = 0;
                        foreach (Form form in base.MdiChildren)
                        {
                            // Wraps to a new row after intPreviewPicCountInRow thumbnails, so with
                            // 3 per row the fourth child lands at column 0, row 1.
                            if (column == this.intPreviewPicCountInRow)
                            {
                                column = 0;
                                row++;
                            }

                            // Each step is the picture size plus a gap. With a 0x5f (95) wide
                            // picture, column 2 starts at 20 + 2 * 100 = 220 and ends at 315,
                            // inside a 330-wide panel. Rows that overflow the panel are reached
                            // through AutoScroll.
                            PictureBox thumbnail = new PictureBox
                            {
                                Location = new Point(20 + (column * (this.sizeAdvAltTabPic.Width + 5)), 20 + (row * (this.sizeAdvAltTabPic.Height + 10))),
                                Size = this.sizeAdvAltTabPic
                            };

                            // Adding the thumbnail before testing focus makes Controls.Count - 1
                            // equal this child's position in MdiChildren.
                            this.pnlAdvancedAltTab.Controls.Add(thumbnail);
                            thumbnail.Image = this.SaveBitmap(form);
                            thumbnail.SizeMode = PictureBoxSizeMode.Zoom;
                            column++;
                            if (form.ContainsFocus)
                            {
                                thumbnail.BorderStyle = BorderStyle.Fixed3D;
                                this.intFocusedPicID = this.pnlAdvancedAltTab.Controls.Count - 1;
                                this.lblSelectedChildCaption.Text = form.Text;
                            }
                        }

                        // When no child holds the focus, the first thumbnail is selected so the
                        // index is always valid while the panel is shown, and the caption names the
                        // first child. MdiChildren.Length > 0 above guarantees Controls[0] exists.
                        if (this.intFocusedPicID == -1)
                        {
                            this.intFocusedPicID = 0;
                            (this.pnlAdvancedAltTab.Controls[0] as PictureBox).BorderStyle = BorderStyle.Fixed3D;
                            this.lblSelectedChildCaption.Text = base.MdiChildren[0].Text;
                        }

                        // The panel and label go onto the form itself, not onto the MdiClient.
                        base.Controls.Add(this.pnlAdvancedAltTab);
                        base.Controls.Add(this.lblSelectedChildCaption);
                    }
                    else
                    {
                        (this.pnlAdvancedAltTab.Controls[this.intFocusedPicID] as PictureBox).BorderStyle = BorderStyle.None;
                        // A positive delta moves forward and wraps past the end. With 4
                        // thumbnails, index 3 becomes 4, which equals Count, so it resets to 0. A
                        // zero delta leaves the index unchanged.
                        if (e.Delta > 0)
                        {
                            this.intFocusedPicID++;
                            if (this.intFocusedPicID == this.pnlAdvancedAltTab.Controls.Count)
                            {
                                this.intFocusedPicID = 0;
                            }
                        }
                        else if (e.Delta < 0)
                        {
                            // A negative delta moves backward, and stepping below 0 wraps to the
                            // last thumbnail.
                            this.intFocusedPicID--;
                            if (this.intFocusedPicID == -1)
                            {
                                this.intFocusedPicID = this.pnlAdvancedAltTab.Controls.Count - 1;
                            }
                        }

                        (this.pnlAdvancedAltTab.Controls[this.intFocusedPicID] as PictureBox).BorderStyle = BorderStyle.Fixed3D;
                        // A child closed while the panel is open leaves its thumbnail behind, and
                        // the index can then pass the last child.
                        this.lblSelectedChildCaption.Text = this.intFocusedPicID < base.MdiChildren.Length ? base.MdiChildren[this.intFocusedPicID].Text : string.Empty;
                    }
                }
            }
        }

        private void KBMDIForm_KeyUp(object sender, KeyEventArgs e)
        {
            // Releasing Ctrl leaves ModifierKeys without Control; other keys released while Ctrl
            // is held keep the switcher open. KeyPreview routes these events to the parent even
            // when a child has focus.
            if (ModifierKeys != Keys.Control)
            {
                // -1 means the switcher was not opened, so a plain key release does nothing.
                if (this.intFocusedPicID == -1)
                {
                    return;
                }

                // A minimized child is restored first so that activating it brings it into view. An
                // index past the last child, left by a closed child, activates nothing.
                if (this.intFocusedPicID < base.MdiChildren.Length)
                {
                    if (base.MdiChildren[this.intFocusedPicID].WindowState == FormWindowState.Minimized)
                    {
                        base.MdiChildren[this.intFocusedPicID].WindowState = FormWindowState.Normal;
                    }

                    base.MdiChildren[this.intFocusedPicID].Activate();
                }

                // The thumbnails and their bitmaps stay in the panel until the next opening
                // disposes them.
                base.Controls.Remove(this.pnlAdvancedAltTab);
                base.Controls.Remove(this.lblSelectedChildCaption);
                // Returning to -1 marks the switcher closed for the next KeyUp.
                this.intFocusedPicID = -1;
            }
        }

        private Bitmap SaveBitmap(Control cont)
        {
            // The snapshot is taken at the control's full size, and the caller owns the bitmap.
            // The thumbnail's Zoom mode scales it down to fit.
            Bitmap bmp = new Bitmap(cont.Width, cont.Height);
            cont.DrawToBitmap(bmp, new Rectangle(0, 0, cont.Width, cont.Height));
            return bmp;
        }

        private void InitializeComponent()
        {
            // 
            // KBMDIForm
            // 
            this.SuspendLayout();
            this.ClientSize = new System.Drawing.Size(856, 476);
            this.IsMdiContainer = true;
            this.KeyPreview = true;
            this.Name = "KBMDIForm";
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.KBMDIForm_KeyUp);
            this.ResumeLayout(false);
        }
    }
}
