/*
 * Collects an account name, secret and issuer in a modal dialog. Each TextChanged handler copies
 * its TextBox text into the matching property. The Add and Cancel buttons set completed and hide
 * the window, so the caller's ShowDialog returns and the caller reads the properties and then
 * closes the form.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics.CodeAnalysis;

namespace LorroRix
{
    /// <summary>
    /// Interaction logic for AddForm.xaml
    /// </summary>
    public partial class AddForm : Window
    {
        public string Accname { get; set; }
        public string Secrettype { get; set; }
        public string Secret { get; set; }

        public string Issuer { get; set; }

        /// <summary>
        /// Stays false unless Add is clicked, so closing the window any other way also reads as a
        /// cancel.
        /// </summary>
        public bool completed;

        public AddForm(string username)
        {
            InitializeComponent();
            if (username != null)
            {
                accNameText.Text = username;
            }
        }

        private void addButtonClick(object sender, RoutedEventArgs e)
        {
            completed = true;
            this.Hide();

        }


        private void cancelButtonClick(object sender, RoutedEventArgs e)
        {
            completed = false;
            this.Hide();
        }

        private void accNameText_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.Accname = ((TextBox)sender).Text;
        }


        private void secretText_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.Secret = ((TextBox)sender).Text;
        }


        private void issuerText_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.Issuer = ((TextBox)sender).Text;
        }
    }
}
