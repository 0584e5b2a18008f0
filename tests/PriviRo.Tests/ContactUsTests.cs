/*
 * Runs the contact command with a timer that closes the dialog. The timer ticks inside the modal
 * dialog's message loop, grabs the open PContactUsDialog and closes it so Execute can return. The
 * test then inspects the closed dialog's controls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PriviRo;
using Rhino;
using Rhino.Commands;
using Xunit;

namespace PriviRo.Tests
{
    [Collection("RhinoDoc")]
    public class ContactUsTests
    {
        /// <summary>
        /// Walks the whole control tree depth-first, parent before children.
        /// </summary>
        static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        [Fact]
        public void ContactUs_ShowsItsTextLinksAndImages_AndSucceedsOnceClosed()
        {
            PContactUsDialog shown = null;
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                shown = Application.OpenForms.OfType<PContactUsDialog>().FirstOrDefault();
                shown?.Close();
            };
            timer.Start();

            Assert.Equal(Result.Success, new pContactUs().Execute(new RhinoDoc(), RunMode.Interactive));

            var controls = Descendants(shown).ToList();
            Assert.Contains(controls, c => c is Label && c.Text == "Need Help?");
            Assert.Equal(new[] { "github", "https://help.example" }, controls.OfType<LinkLabel>().Select(l => l.Text).OrderBy(t => t));
            Assert.Equal(2, controls.OfType<PictureBox>().Count(p => (p.Image ?? p.BackgroundImage) != null));
            var github = controls.OfType<LinkLabel>().Single(l => l.Text == "github");
            // A hit test at the link's centre must return the link itself, so no sibling covers
            // it.
            Assert.Same(github, github.Parent.GetChildAtPoint(new System.Drawing.Point(github.Left + github.Width / 2, github.Top + github.Height / 2)));
        }
    }
}
