using System.Windows;

namespace lornenix
{
    /// <summary>
    /// A plain guide to the settings drawer, opened from its "?" and "Open the guide" buttons.
    /// </summary>
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }

        public static void ShowGuide(Window owner)
        {
            new HelpWindow { Owner = owner }.Show();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
