/*
 * Hosts the shell's admin banner and protection controls. Its only code, FlashAdminBanner, draws
 * the eye to the banner by pulsing its opacity.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace FreeMyMemory.Views
{
    public partial class ShellView : UserControl
    {
        public ShellView()
        {
            InitializeComponent();
        }

        public void FlashAdminBanner()
        {
            // Fades from 1 to 0.35 over 180 ms and back, twice, taking 720 ms in all and ending at
            // full opacity.
            DoubleAnimation animation = new(1, 0.35, TimeSpan.FromMilliseconds(180))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(2)
            };
            AdminBanner.BeginAnimation(OpacityProperty, animation);
        }
    }
}
