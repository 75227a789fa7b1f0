/*
 * Runs the rotation storyboard only while the control is visible. It starts the storyboard when
 * the control becomes visible and stops it when the control is hidden.
 */
using System.Windows;

namespace WindowsFirewallControl.UserControls
{
    public partial class LoadingAnimation
    {
        private readonly System.Windows.Media.Animation.Storyboard storyBoard;

        public LoadingAnimation()
        {
            this.InitializeComponent();
            // The storyboard is looked up once here. If no resource of that name is a Storyboard,
            // the field stays null and VisibilityChanged does nothing.
            this.storyBoard = this.TryFindResource("RotateStoryboard") as System.Windows.Media.Animation.Storyboard;
            this.IsVisibleChanged += this.VisibilityChanged;
        }

        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.storyBoard == null)
                return;

            if (e.NewValue != null && (bool)e.NewValue)
            {
                this.storyBoard.Begin();
                this.storyBoard.Resume();
            }
            else
            {
                this.storyBoard.Stop();
            }
        }
    }
}
