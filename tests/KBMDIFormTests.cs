/*
 * Tests drive a real KBMDIForm on an X display, sending wheel clicks and Ctrl presses through the
 * xdotool command and pumping the message loop until the form reacts. Show builds children of
 * distinct widths, each holding a TextBox, shows the form and parks the pointer over the
 * MdiClient. Turn then sends one wheel click, with Ctrl down or up, and waits until the client's
 * MouseWheel handler has counted it. The switcher panel, its caption label and the framed
 * thumbnail are looked up again on every access, so a null result means the panel is closed.
 */
namespace KBAdvancedAltTab.Tests
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using Xunit;

    // Shows a real KBMDIForm on the X display and drives it with real input from xdotool.
    public class KBMDIFormTests : IDisposable
    {
        private readonly KBMDIForm form = new KBMDIForm();
        /// <summary>
        /// Counts MouseWheel events seen by the MdiClient; Turn waits for this count to rise by
        /// exactly one.
        /// </summary>
        private int wheelTurns;

        private MdiClient Client => this.form.Controls.OfType<MdiClient>().Single();

        /// <summary>
        /// SingleOrDefault gives null while no panel is on the form, which the tests use to check
        /// that the switcher is closed.
        /// </summary>
        private Panel Switcher => this.form.Controls.OfType<Panel>().SingleOrDefault();

        private Label Caption => this.form.Controls.OfType<Label>().SingleOrDefault();

        /// <summary>
        /// Maps each thumbnail to its index when it has the Fixed3D border and to -1 otherwise;
        /// Single throws unless exactly one thumbnail is framed.
        /// </summary>
        private int Framed => this.Switcher.Controls.Cast<PictureBox>().Select((p, i) => p.BorderStyle == BorderStyle.Fixed3D ? i : -1).Single(i => i >= 0);

        [Fact]
        public void CtrlWheelOpensOneFramedThumbnailPerChildInOrder()
        {
            this.Show(5);
            this.Turn(4, true);
            // At 1280 wide: a 430x300 panel centred on the form, three 95x72 thumbnails a row.
            Assert.Equal(1280, SystemInformation.PrimaryMonitorSize.Width);
            // For a form 1000 wide, the panel's left edge is 500 - 215 = 285, so its 430 width is
            // split evenly about the centre.
            Assert.Equal(new Rectangle((this.form.Width / 2) - 215, (this.form.Height / 2) - 150, 430, 300), this.Switcher.Bounds);
            Assert.Equal(new Rectangle(this.Switcher.Left, this.Switcher.Top - 50, 430, 50), this.Caption.Bounds);
            PictureBox[] pictures = this.Switcher.Controls.Cast<PictureBox>().ToArray();
            // Thumbnails start at a 20 margin and step 100 across and 82 down, so the fourth and
            // fifth wrap to the second row.
            Assert.Equal(new[] { new Point(20, 20), new Point(120, 20), new Point(220, 20), new Point(20, 102), new Point(120, 102) }, pictures.Select(p => p.Location));
            Assert.All(pictures, p => Assert.Equal(new Size(95, 72), p.Size));
            // Each child has its own width, so a snapshot's width tells which child it shows.
            Assert.Equal(this.form.MdiChildren.Select(c => c.Width), pictures.Select(p => p.Image.Width));
            // The child whose TextBox holds the focus is selected first.
            Assert.Equal(Array.IndexOf(this.form.MdiChildren, this.form.ActiveMdiChild), this.Framed);
            Assert.Equal(this.form.ActiveMdiChild.Text, this.Caption.Text);
        }

        [Fact]
        public void FurtherTurnsMoveFrameAndCaptionBothWaysWrapping()
        {
            this.Show(4);
            this.Turn(4, true);
            int expected = this.Framed;
            foreach (int button in new[] { 4, 4, 4, 4, 5, 5, 5, 5, 5 })
            {
                this.Turn(button, true);
                // Button 4 steps forward one; button 5 steps back one, and adding 3 modulo 4 does
                // that without going negative, e.g. 0 becomes 3.
                expected = (expected + (button == 4 ? 1 : 3)) % 4;
                Assert.Equal(expected, this.Framed);
                Assert.Equal(this.form.MdiChildren[expected].Text, this.Caption.Text);
            }
        }

        [Theory]
        [InlineData(3, false)]
        [InlineData(0, true)]
        public void WheelOpensNothingWithoutCtrlOrWithoutChildren(int children, bool ctrl)
        {
            // Covers both ways to open nothing: three children with Ctrl released, or Ctrl held
            // with no children at all.
            this.Show(children);
            this.Turn(4, ctrl);
            Assert.Null(this.Switcher);
            Assert.Null(this.Caption);
        }

        [Fact]
        public void ReleasingCtrlActivatesFramedChildAndClosesPanel()
        {
            this.Show(4);
            this.Turn(4, true);
            // The second turn moves the frame off the active child, so the release has to change
            // which child is active.
            this.Turn(4, true);
            Form target = this.form.MdiChildren[this.Framed];
            Assert.NotSame(this.form.ActiveMdiChild, target);
            Xdo("keyup ctrl");
            this.WaitFor(() => this.form.ActiveMdiChild == target && this.Switcher == null && this.Caption == null);
        }

        [Fact]
        public void ReleasingCtrlRestoresMinimizedFramedChild()
        {
            this.Show(3);
            Form target = this.form.MdiChildren[1];
            target.WindowState = FormWindowState.Minimized;
            this.Turn(4, true);
            // With three children, at most two more turns bring the frame to index 1.
            while (this.Framed != 1)
            {
                this.Turn(4, true);
            }

            Xdo("keyup ctrl");
            this.WaitFor(() => target.WindowState == FormWindowState.Normal && this.form.ActiveMdiChild == target);
        }

        [Fact]
        public void KeyReleaseWithoutPanelChangesNothingAndNextOpenRebuilds()
        {
            this.Show(3);
            this.Turn(4, true);
            Xdo("keyup ctrl");
            this.WaitFor(() => this.Switcher == null);
            this.form.MdiChildren[2].Close();
            Form active = this.form.ActiveMdiChild;
            int releases = 0;
            // Counting KeyUp lets the wait prove the bare Ctrl release was handled before checking
            // that nothing changed.
            this.form.KeyUp += (s, e) => releases++;
            Xdo("keydown ctrl keyup ctrl");
            this.WaitFor(() => releases == 1);
            Assert.Same(active, this.form.ActiveMdiChild);
            Assert.Null(this.Switcher);
            this.Turn(4, true);
            // One of the three children was closed, so the rebuilt panel has two thumbnails.
            Assert.Equal(2, this.Switcher.Controls.Count);
            // A child closed while the panel is open (Ctrl+F4) leaves its thumbnail behind.
            this.form.MdiChildren[1].Close();
            do
            {
                // Turns at least once, so the frame moves even if it already sits on index 1.
                this.Turn(4, true);
            }
            while (this.Framed != 1);
            Xdo("keyup ctrl");
            this.WaitFor(() => this.Switcher == null && this.Caption == null);
            // The release throws nothing, which Mono would answer by disposing the form.
            Assert.False(this.form.IsDisposed);
        }

        [Fact]
        public void CaptionNamesFirstChildWhenNoChildHoldsFocus()
        {
            this.Show(3);
            // The MdiClient takes the focus, so no child holds it.
            this.Client.Focus();
            this.Turn(4, true);
            Assert.Equal(this.form.MdiChildren[0].Text, this.Caption.Text);
            this.Turn(4, true);
            Xdo("keyup ctrl");
            this.WaitFor(() => this.Switcher == null);
            // Focusing the client again after a release shows that the frame starts at index 0
            // rather than resuming where it was.
            this.Client.Focus();
            this.Turn(4, true);
            Assert.Equal(0, this.Framed);
            Assert.Equal(this.form.MdiChildren[0].Text, this.Caption.Text);
        }

        public void Dispose()
        {
            // Releases Ctrl in case a test ended with the key still held, so it does not carry
            // over into the next test.
            Xdo("keyup ctrl");
            this.form.Dispose();
            Application.DoEvents();
        }

        private static void Xdo(string arguments)
        {
            // UseShellExecute false runs xdotool directly, and WaitForExit makes sure its input
            // has been sent before the test goes on.
            using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
            {
                xdotool.WaitForExit();
            }
        }

        // Each child holds a TextBox, which takes the focus when the child is active.
        private void Show(int children)
        {
            for (int i = 0; i < children; i++)
            {
                // Widths 200, 210, 220 and so on differ for each child, which lets the first test
                // match each snapshot to its child.
                Form child = new Form { Text = "Child " + i, MdiParent = this.form, Size = new Size(200 + (10 * i), 150) };
                child.Controls.Add(new TextBox());
                child.Show();
            }

            this.form.Show();
            this.Client.MouseWheel += (s, e) => this.wheelTurns++;
            this.WaitFor(() => this.form.Visible);
            // Places the pointer 20 pixels inside the client's lower right corner; --sync makes
            // xdotool wait until the move is done.
            Point point = this.Client.PointToScreen(new Point(this.Client.Width - 20, this.Client.Height - 20));
            Xdo($"mousemove --sync {point.X} {point.Y}");
        }

        // One wheel turn over the MdiClient, with Ctrl held down or not, waited for until the
        // client has handled it.
        private void Turn(int button, bool ctrl)
        {
            int turns = this.wheelTurns + 1;
            // Sending keyup when ctrl is false makes sure a Ctrl key held from an earlier step
            // does not turn the click into a switch.
            Xdo((ctrl ? "keydown ctrl " : "keyup ctrl ") + "click " + button);
            this.WaitFor(() => this.wheelTurns == turns);
        }

        private void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test after 10 seconds; DoEvents lets the form handle the xdotool input
                // on this thread between checks.
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
