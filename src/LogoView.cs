/*
 * A panel that shows the ic_96 bitmap from the HideMe.Resource resources centred in its parent,
 * with the usage string in a bold italic label 8 pixels below it. InitLayout creates the child
 * controls. Refresh sizes the panel to its parent and recomputes positions, so it needs a parent
 * and a completed InitLayout.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Resources;


namespace HideMe {
	public  class LogoView : Panel {

		private ResourceManager rm;
		private Bitmap logo;
		private PictureBox logoImage;
		private Label label;
		
		
		public LogoView() {
			rm = new ResourceManager("HideMe.Resource", typeof(LogoView).Assembly);
			logo = (Bitmap) rm.GetObject("ic_96");
		}

		protected override void InitLayout() {
			base.InitLayout();
			logoImage = new PictureBox();
			logoImage.Image = logo;
			Controls.Add(logoImage);

			label = new Label();
			label.AutoSize = true;
			label.ForeColor = Color.FromArgb(241, 241, 241);
			label.Font = new Font("Georgia", 13.0f, FontStyle.Bold|FontStyle.Italic);
			label.Text = rm.GetString("usage");
			Controls.Add(label);
		}

		public override void Refresh() {
			base.Refresh();
			SetBounds(0, 0, Parent.Width, Parent.Height);
			int x = (Parent.Width - logo.Width) / 2;
			int y = (Parent.Height - logo.Height) / 2;
			logoImage.SetBounds(x, y, logo.Width, logo.Height);
			int tx = (Parent.Width - label.PreferredWidth) / 2;
			int ty = y + logoImage.Height + 8;
			label.SetBounds(tx, ty, label.Width, label.Height);
		}

	}
}
