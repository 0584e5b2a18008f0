/*
 * Builds a fixed-layout WinForms help window in code. Across the top sit a title panel and a
 * stretching resource image; below them come a picture with a link label over it, then a bottom
 * panel with a centered link. Both links share OnLinkClicked, which opens the link's Tag string if
 * set and otherwise its text. Panel heights stack to 548 pixels, the form's initial and minimum
 * height, and Resize handlers keep the top image and the bottom link fitted as the form widens.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PriviRo
{
    /// <summary>
    /// Contact and help dialog
    /// </summary>
    public class PContactUsDialog : System.Windows.Forms.Form
    {
        #region Constructor

        /// <summary>
        /// Constructs the dialog and hooks up the events
        /// </summary>
        public PContactUsDialog()
        {
            InitializeComponent();
            // ResizeRedraw repaints the whole form on every resize instead of only the newly
            // exposed area.
            ResizeRedraw = true;
        }
        #endregion

        /// <summary>
        /// These fields keep controls created during construction; the helper methods called from
        /// InitializeComponent assign them.
        /// </summary>
        PictureBox kofiPicture;
        PictureBox contactPicture;
        LinkLabel urlLink;

        /// <summary>
        /// The minimum size equals the starting size, so the form can only grow, up to the maximum.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            // Form stuff
            Size = new System.Drawing.Size(480, 548);
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            MaximumSize = new System.Drawing.Size(1280, 1024);
            MinimumSize = new System.Drawing.Size(480, 548);

            // Title panel stuff
            var titlePanel = CreateTitlePanel();

            // Title contact image
            var imagePanel = CreateImagePanel("ContactHelp", out this.contactPicture);

            Controls.Add(titlePanel);
            Controls.Add(imagePanel);
            ResumeLayout(false);

            Controls.Add(CreateKofiPanel());

            Controls.Add(CreateHelpLinkPanel());
        }

        /// <summary>
        /// Fixed 240 by 130 panel at the top left, holding the title label.
        /// </summary>
        private Panel CreateTitlePanel()
        {
            var titlePanel = new Panel
            {
                BackColor = System.Drawing.Color.White,
                Location = new System.Drawing.Point(0, 0),
                Size = new System.Drawing.Size(240, 130)
            };

            titlePanel.Controls.Add(CreateTitleLabel());

            return titlePanel;
        }

        private Label CreateTitleLabel()
        {
            var titleLabel = new Label
            {
                BackColor = System.Drawing.Color.White,
                BorderStyle = System.Windows.Forms.BorderStyle.None,
                Font = new System.Drawing.Font("Avenir Next", 30F, FontStyle.Bold | FontStyle.Italic,
                    GraphicsUnit.Point,
                    0),
                Location = new System.Drawing.Point(12, 21),
                Size = new System.Drawing.Size(200, 51),
                Text = @"Need Help?"
            };

            return titleLabel;
        }

        /// <summary>
        /// GetObject returns an object and the as cast leaves Image null when the resource is
        /// absent or not an Image, in which case the PictureBox shows nothing.
        /// </summary>
        private Panel CreateImagePanel(string resourceName, out PictureBox pictureBox)
        {
            // Anchored left and right, so widening the form widens this panel while the title
            // panel stays 240 wide.
            var imagePanel = new Panel
            {
                BackColor = System.Drawing.Color.White,
                Location = new System.Drawing.Point(240, 0),
                Size = new System.Drawing.Size(240, 130),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            var picture = new PictureBox
            {
                BackColor = System.Drawing.Color.White,
                Image = global::PriviRo.Properties.Resources.ResourceManager.GetObject(resourceName) as Image,
                SizeMode = PictureBoxSizeMode.StretchImage,
                Location = new System.Drawing.Point(0, 0),
                Size = imagePanel.Size
            };
            imagePanel.Controls.Add(picture);

            // Without this handler the stretched picture would keep its first size when the panel
            // grows.
            imagePanel.Resize += (sender, args) =>
                picture.Size = imagePanel.ClientSize;

            pictureBox = picture;
            return imagePanel;
        }

        /// <summary>
        /// Fills the band from y 130 to 454, between the top panels and the link panel.
        /// </summary>
        private Panel CreateKofiPanel()
        {
            var imagePanel = new Panel
            {
                BackColor = System.Drawing.Color.White,
                Location = new System.Drawing.Point(0, 130),
                Size = new System.Drawing.Size(480, 324)
            };
            this.kofiPicture = new PictureBox();
            this.kofiPicture.AccessibleRole = System.Windows.Forms.AccessibleRole.PageTabList;
            this.kofiPicture.BackColor = System.Drawing.Color.White;
            this.kofiPicture.BackgroundImage = global::PriviRo.Properties.Resources.KofiHelp;
            this.kofiPicture.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.kofiPicture.Location = new System.Drawing.Point(0, 0);
            this.kofiPicture.Size = new System.Drawing.Size(240, 130);
            imagePanel.Controls.Add(this.kofiPicture);
            var lnkGitHub = new LinkLabel();
            lnkGitHub.BorderStyle = System.Windows.Forms.BorderStyle.None;
            lnkGitHub.Font = new System.Drawing.Font("Avenir Next", 30F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            lnkGitHub.LinkColor = System.Drawing.Color.Black;
            lnkGitHub.ForeColor = System.Drawing.Color.Black;
            lnkGitHub.ActiveLinkColor = System.Drawing.Color.Gray;
            lnkGitHub.VisitedLinkColor = System.Drawing.Color.DimGray;
            lnkGitHub.LinkBehavior = LinkBehavior.NeverUnderline;
            lnkGitHub.Location = new System.Drawing.Point(36, 21);
            lnkGitHub.Size = new System.Drawing.Size(168, 51);
            lnkGitHub.Text = "github";
            // Tag holds the address OnLinkClicked opens, while Text is only what is displayed.
            lnkGitHub.Tag = "https://github.com/example/example";
            lnkGitHub.LinkClicked += OnLinkClicked;
            imagePanel.Controls.Add(lnkGitHub);
            // The link lies inside the picture added before it, so it is brought on top.
            lnkGitHub.BringToFront();

            return imagePanel;
        }

        /// <summary>
        /// Bottom band from y 454 to 548, anchored left and right like the top image panel.
        /// </summary>
        private Panel CreateHelpLinkPanel()
        {
            var urlLinkPanel = new Panel
            {
                BackColor = System.Drawing.Color.White,
                Location = new System.Drawing.Point(0, 454),
                Size = new System.Drawing.Size(480, 94),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            this.urlLink = new System.Windows.Forms.LinkLabel();
            this.urlLink.AccessibleRole = System.Windows.Forms.AccessibleRole.PageTabList;
            this.urlLink.BackColor = System.Drawing.Color.White;
            this.urlLink.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.urlLink.Font = new System.Drawing.Font("Avenir Next", 30F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.urlLink.LinkColor = System.Drawing.Color.Black;
            this.urlLink.ForeColor = System.Drawing.Color.DarkGray;
            this.urlLink.ActiveLinkColor = System.Drawing.Color.MistyRose;
            this.urlLink.VisitedLinkColor = System.Drawing.Color.PaleVioletRed;
            this.urlLink.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            // With AutoSize on, the label's size follows its text and font, so the Size set below
            // does not fix its width.
            this.urlLink.AutoSize = true;
            this.urlLink.Location = new System.Drawing.Point(0, 25);
            this.urlLink.Size = new System.Drawing.Size(433, 51);
            this.urlLink.Text = @"https://help.example";
            this.urlLink.LinkClicked += OnLinkClicked;
            urlLinkPanel.Controls.Add(this.urlLink);

            // Centers the link horizontally on each resize, clamped at 0 when the link is wider
            // than the panel. Example: a 600-wide panel and a 400-wide link give Left = 100.
            urlLinkPanel.Resize += (sender, args) =>
                this.urlLink.Left = Math.Max(0, (urlLinkPanel.Width - this.urlLink.Width) / 2);

            return urlLinkPanel;
        }

        /// <summary>
        /// Only LinkLabel senders are handled; the Tag string, or the Text when Tag is not a
        /// string, is passed to Process.Start.
        /// </summary>
        private void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (!(sender is LinkLabel link))
                return;

            var url = link.Tag as string ?? link.Text;
            Process.Start(url);
        }
    }
}
