/*
 * Loads the saved Profile when the window is built, or starts an empty one if no file exists. It
 * swaps the window content to a SearchOptionControl bound to that Profile, and SaveAndHome writes
 * the Profile back and restores the first content.
 */
using System.IO;
using System.Windows;
using ArkCommunicator;
using Newtonsoft.Json;
using TelroVel.Components;
using TelroVel.Configures;

namespace TelroVel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to the most recently constructed window.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        private readonly string profilePath = ApiCommunicator.GetSavePath("configures", "profile");
        private readonly Profile profile;
        private readonly object home;

        public MainWindow()
        {
            InitializeComponent();
            Instance = this;
            profile = File.Exists(profilePath) ? JsonConvert.DeserializeObject<Profile>(File.ReadAllText(profilePath)) : new Profile();
            // Captured after InitializeComponent, so it is the content built from XAML, which
            // SaveAndHome puts back.
            home = Content;
        }

        private void SearchOption_Clicked(object sender, RoutedEventArgs e)
        {
            Content = new SearchOptionControl { DataContext = profile };
        }

        /// <summary>Saves the Profile to its file and shows the home content again.</summary>
        public void SaveAndHome()
        {
            File.WriteAllText(profilePath, JsonConvert.SerializeObject(profile));
            Content = home;
        }
    }
}
