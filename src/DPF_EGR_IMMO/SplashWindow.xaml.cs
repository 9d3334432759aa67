/*
 * Plays an optional startup sound from the Assets folder beside the executable when the splash
 * window loads. If the file is missing or playback throws, the window stays silent.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Animation;

namespace DPF_EGR_IMMO
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Held in a field so the player outlives the Loaded handler while the sound plays.
        /// </summary>
        private System.Media.SoundPlayer? startupSound;

        public SplashWindow()
        {
            InitializeComponent();

            Loaded += SplashWindow_Loaded;
        }

        private void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Assets",
                    "zalnorio_startup.wav");

                if (File.Exists(path))
                {
                    startupSound = new System.Media.SoundPlayer(path);
                    startupSound.Play();
                }
            }
            catch
            {
            }
        }
    }
}
