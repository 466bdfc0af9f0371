/*
 * Shows the current user's stored TOTP entries in a list that is rebuilt on a 30-second cycle. The
 * constructor derives a per-user issueStr, passes it to initAES and fetchSecrets, binds the
 * resulting list to the ListBox, and starts a one-second timer that drives the countdown. Add and
 * delete change totpEntries in memory and then call storeSecrets with the same issueStr. If
 * storing throws, cleanPRILAFENData and initAES run and the store is tried once more. Copy reads
 * the token text straight from the rendered row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using TOTPUtility;
using Forms = System.Windows.Forms;

namespace LorroRix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private const int ERROR_FAILED_INIT_APPLICATION = 1;
        private const int ERROR_FAILED_ADD_KEY = 2;
        private const int ERROR_FAILED_FETCH_KEYS = 3;

        #region private members
        int SHA256LEN = 56;
        int SHA1LEN = 32;
        private Forms.Timer timer1 = null;
        private readonly List<TOTPObj> totpEntries;
        private readonly ListBox listbox;

        private readonly string username;
        private readonly string issueStr;


        private double prevSeconds;
        #endregion
        public MainWindow()
        {
            InitializeComponent();
            try
            {
                try
                {
                    username = WindowsIdentity.GetCurrent().Name.Split('\\')[1];
                }
                catch (Exception e)
                {
                    username = Environment.UserName;
                    Console.WriteLine("Issue while resolving WindowsIdentity: " + e);
                    Console.WriteLine("Using Environment instead");

                }

                issueStr = "CN=" + username + " -  B-Key Authenticator";
                TOTPUtility.TOTPSecretUtil.initAES(issueStr);
                listbox = listBoxSecrets;
                totpEntries = new List<TOTPObj>();

                // If fetching fails, cleanPRILAFENData and initAES run for this user and the list
                // starts empty.
                try
                {
                    totpEntries = TOTPUtility.TOTPSecretUtil.fetchSecrets(issueStr);
                }
                catch
                {
                    TOTPUtility.TOTPSecretUtil.cleanPRILAFENData(issueStr);
                    TOTPUtility.TOTPSecretUtil.initAES(issueStr);
                }
                listbox.ItemsSource = totpEntries;
                prevSeconds = 0;
                InitTimeLoop();
            }
            catch
            {
                // Any other failure during setup ends the process with exit code 1.
                Environment.Exit(ERROR_FAILED_INIT_APPLICATION);
            }
        }

        private void InitTimeLoop()
        {
            timer1 = new Forms.Timer();
            timer1.Tick += new EventHandler(timer1_Tick);
            timer1.Interval = 1000; // in miliseconds
            timer1.Start();

        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            TimeSpan t = (DateTime.Now - epoch);
            // secs is the time left in the current 30-second window. For example, if TotalSeconds
            // % 30 is 29.2, secs is 0.8 and "0" is shown; a second later the remainder is 0.2 and
            // secs is 29.8.
            double secs = (30 - (t.TotalSeconds % 30));
            refreshTime.Text = ((int)secs).ToString();

            // secs only rises when the window wraps, as from 0.8 to 29.8, so the list is rebuilt
            // once per cycle. Because prevSeconds starts at 0, the first tick also refreshes.
            if (secs > prevSeconds)
            {
                refreshList();
            }

            prevSeconds = secs;
        }

        private void refreshList()
        {
            // Setting the source to null first forces a rebuild. List<T> raises no change
            // notifications, and assigning the same reference again would not recreate the rows.
            listbox.ItemsSource = null;
            listbox.ItemsSource = totpEntries;
            listbox.Focusable = false;
        }

        private void copyBttnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                StackPanel sPanel = getStackPanel(sender);
                // Children[1] is the Totp TextBlock, going by the StackPanel order in the item
                // template.
                string token = ((TextBlock)sPanel.Children[1]).Text;
                Clipboard.SetText(token);
                ((TextBlock)sPanel.Children[1]).Text = "COPIED";
                // The token reads COPIED until this one-shot timer fires after 3 seconds and
                // refreshList rebuilds the rows. A main-timer refresh can restore it sooner. Each
                // click creates its own timer, which stops itself on its first Tick.
                Forms.Timer timer2 = new Forms.Timer();
                timer2.Tick += (s, ee) =>
                {
                    ((Forms.Timer)s).Stop();
                    refreshList();
                };
                timer2.Interval = 3000;
                timer2.Start();
            }
            catch
            {
            }
        }

        private void deleteButtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                StackPanel sPanel = getStackPanel(sender);

                var i = Forms.MessageBox.Show("Are you sure to delete this secret?", "Confirm Delete", Forms.MessageBoxButtons.YesNo);
                if (i == Forms.DialogResult.Yes)
                {
                    string selectedSecretWithId = sPanel.Uid;

                    // Matches are gathered first because removing from totpEntries inside its own
                    // foreach throws InvalidOperationException. Every entry whose ID equals the
                    // panel's Uid is removed.
                    List<TOTPObj> deletables = new List<TOTPObj>();
                    foreach (TOTPObj t in totpEntries)
                    {
                        if (t.ID.Equals(selectedSecretWithId))
                        {
                            deletables.Add(t);
                        }
                    }

                    foreach (TOTPObj t in deletables)
                    {
                        totpEntries.Remove(t);
                    }

                    try
                    {
                        TOTPSecretUtil.storeSecrets(totpEntries, issueStr);
                    }
                    catch
                    {
                        // If storeSecrets fails again here, the outer catch shows its message. By
                        // then the entries are already gone from totpEntries.
                        TOTPSecretUtil.cleanPRILAFENData(issueStr);
                        TOTPSecretUtil.initAES(issueStr);
                        TOTPSecretUtil.storeSecrets(totpEntries, issueStr);
                    }
                }
                refreshList();

            }
            catch
            {
                Forms.MessageBox.Show("The secrets could not be stored and may be lost", "Store failed.", Forms.MessageBoxButtons.OK);
                refreshList();
            }

        }

        private void addButtnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                AddForm secondForm = new AddForm(username);
                secondForm.Owner = this;
                secondForm.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                secondForm.ShowDialog();

                // Any length other than 56, such as 40, keeps the default type 1.
                int secretType = 1;
                if (secondForm.Secret != null && secondForm.completed == true)
                {
                    string secret = secondForm.Secret;

                    if (secret.Length == SHA256LEN)//base32 of SHA256 is 56 chars
                        secretType = 2;

                    if (secret.Length == SHA1LEN)//base32 of SHA1 is 32 chars
                        secretType = 1;

                    TOTPObj totpObj = TOTPObj.TOTPObjFactory(
                        secondForm.Accname,
                        secondForm.Issuer,
                        secret,
                        secretType);

                    if (totpObj == null)
                    {
                        Forms.MessageBox.Show("The secret you tried to enter was not valid", "Wrong format.", Forms.MessageBoxButtons.OK);
                        return;
                    }
                    // An entry whose valid flag is false is neither added nor reported.
                    if (totpObj.valid)
                    {
                        totpEntries.Add(totpObj);
                        try
                        {
                            TOTPSecretUtil.storeSecrets(totpEntries, issueStr);
                        }
                        catch
                        {
                            TOTPSecretUtil.cleanPRILAFENData(issueStr);
                            TOTPSecretUtil.initAES(issueStr);
                            TOTPSecretUtil.storeSecrets(totpEntries, issueStr);
                        }
                    }
                    secondForm.Close();
                    refreshList();
                }
                else
                {
                    secondForm.Close();
                }
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException is only logged and the window stays open. Any other
                // exception ends the process with exit code 2.
                Console.WriteLine("Caught ArgumentException: " + ex);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                Environment.Exit(ERROR_FAILED_ADD_KEY);
            }
        }

        private StackPanel getStackPanel(object sender)
        {
            StackPanel sPanel = null;
            // Expects the button's Tag to hold the Grid of its row. The loop keeps the last
            // StackPanel child. If there is none it returns null, and the caller's next member
            // access throws into that caller's catch.
            Grid g = (Grid)((Button)sender).Tag;
            foreach (object o in g.Children)
            {
                if (o is StackPanel)
                {
                    sPanel = (StackPanel)o;
                }
            }
            return sPanel;
        }

        private void listBoxSecrets_SelectionChanged(object sender, EventArgs e)
        {
            // Resetting to -1 clears each selection as soon as it is made, so rows never stay
            // highlighted. The second SelectionChanged this raises sets -1 again, which changes
            // nothing.
            listBoxSecrets.SelectedIndex = -1;
        }

    }
}
