/*
 * Code-behind for the main panel window. It places the window at the bottom-right of the work
 * area, then restores any saved placement and saves it again on closing. Escape closes the window
 * and F1 opens the help page of the selected tab. A non-blank vendor message scrolls right to left
 * as a marquee, restarted on each storyboard completion.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Interfaces;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;
using WindowsFirewallControl.ViewModels;

namespace WindowsFirewallControl.Views
{
    public partial class MainPanel : WindowBase, IMainPanelView
    {
        private double _currentLeft;
        private Storyboard _sb;

        public MainPanel()
        {
            this.InitializeComponent();

            string vendorMessage = RegistryService.GetValue(RegValue.VendorMessage, string.Empty);
            if (!string.IsNullOrWhiteSpace(vendorMessage))
            {
                // Pipe characters are stripped before display; the marquee is wired only when a
                // message exists, so a blank message leaves the text unanimated.
                this.MarqueeText.Text = vendorMessage.Replace("|", string.Empty);
                this.SizeChanged += MainPanelSizeChanged;
            }
            this.Title = App.ApplicationName + " - " + TranslationService.GetValue("005");

            // Default spot 6 pixels in from the work area's right and bottom edges;
            // OnSourceInitialized may then replace it with a restored placement.
            this.Left = SystemParameters.WorkArea.Width - this.Width - 6;
            this.Top = SystemParameters.WorkArea.Height - this.Height - 6;
        }

        public BaseViewModel ViewModel { get; set; }

        public void ResetScrollViewer()
        {
            this.ScrollView.ScrollToTop();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            WindowPlacement.RestorePosition(this, RegValue.PlacementMainPanel);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Clears the manager's reference to this window as it closes.
            Manager.Instance.ViewManager.MainPanel = null;
            WindowPlacement.SavePosition(this, RegValue.PlacementMainPanel);
            base.OnClosing(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }

            if (e.Key == Key.F1)
            {
                // Casts ViewModel to MainPanelViewModel and reads SelectedTab.HelpPage.
                Manager.Instance.OpenHelpFile(((MainPanelViewModel)this.ViewModel).SelectedTab.HelpPage);
            }

            base.OnKeyDown(e);
        }

        private void MainPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                // Passes the canvas width, so the text starts just past the right edge.
                this.UpdateAnimation(this.Canvas.ActualWidth);
            }
        }

        private void UpdateAnimation(double from)
        {
            // Later resizes only update the start point; the running cycle keeps its old values
            // until the next restart.
            this._currentLeft = from;
            if (this._sb == null)
            {
                this._sb = new Storyboard();
                this._sb.Completed += this.StoryBoardCompleted;
                this.Animate(from, -this.MarqueeText.ActualWidth, 1.0);
            }
        }

        private void StoryBoardCompleted(object sender, EventArgs e)
        {
            // Each cycle restarts from the latest canvas width and runs until the text is fully
            // off the left edge.
            this.Animate(this._currentLeft, -this.MarqueeText.ActualWidth, 1.0);
        }

        private void Animate(double from, double to, double speedRatio)
        {
            DoubleAnimation doubleAnimation = new DoubleAnimation()
            {
                From = from,
                To = to,
                Duration = TimeSpan.FromMilliseconds(20000.0),
                SpeedRatio = speedRatio
            };
            Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath("(Canvas.Left)"));
            // Clearing first keeps exactly one animation in the reused storyboard.
            this._sb.Children.Clear();
            this._sb.Children.Add(doubleAnimation);
            this._sb.Begin(this.MarqueeText, true);
        }
    }
}
