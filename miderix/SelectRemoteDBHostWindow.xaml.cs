/*
 * Dialog for choosing a host that runs the shared database service. On load, UDP discovery looks
 * for endpoints of the service contract and lists hosts whose address ends with the game name. A
 * host can also be typed in, and it is added only after a heartbeat call to it succeeds. Select
 * closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TQVaultData;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using System.ServiceModel.Channels;

namespace miderix
{
    /// <summary>
    /// Interaction logic for SelectRemoteDBHostWindow.xaml
    /// </summary>
    public partial class SelectRemoteDBHostWindow : Window
    {
        Collection<EndpointDiscoveryMetadata> hosts = null;

        public SelectRemoteDBHostWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            /// search for hosts by discovery service
            DiscoveryClient discoveryClient = new DiscoveryClient(new UdpDiscoveryEndpoint());
            discoveryClient.FindCompleted += new EventHandler<FindCompletedEventArgs>(this.FindCompleted);
            discoveryClient.FindProgressChanged += new EventHandler<FindProgressChangedEventArgs>(this.FindProgress);
            // FindAsync returns at once; each found endpoint raises FindProgress, and
            // FindCompleted runs when the search ends.
            discoveryClient.FindAsync(new FindCriteria(typeof(IDBHelperService)));
        }

        private void FindProgress(object sender, FindProgressChangedEventArgs e)
        {
            EndpointDiscoveryMetadata m = e.EndpointDiscoveryMetadata;
            // Only endpoints whose address ends with the current game name are listed.
            if (m.Address.ToString().EndsWith(tbGameName.Text))
            {
                ListBoxItem li = new ListBoxItem();
                String s = m.Address.ToString();
                s = s.Remove(0, ("http://").Length);
                s = s.Remove(s.Length - (":" + Properties.Settings.Default.SharedDBPort + "/NTQV2DB/" + tbGameName.Text).Length);
                li.Content = s;
                HostsList.Items.Add(s);
            }
        }

        private void FindCompleted(object sender, FindCompletedEventArgs e)
        {
            pb.Visibility = Visibility.Collapsed;
            (sender as DiscoveryClient)?.Close();
        }

        private void butAddServer_Click(object sender, RoutedEventArgs e)
        {
            DBHelperServiceClient client = null;
            /// Trying to connect manually
            try
            {
                // Builds the same address form that discovery returns, from the typed host name.
                String client_endpoint = "http://" + tbcustomServerName.Text + ":" + Properties.Settings.Default.SharedDBPort + "/NTQV2DB/" + tbGameName.Text;
                BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
                client = new DBHelperServiceClient(basicHttpBinding, new EndpointAddress(client_endpoint));
                // Any failure to reach the host throws here and skips adding it.
                client.HeartBeat();
                client.Close();
                HostsList.Items.Insert(0, tbcustomServerName.Text);
            }
            catch
            {
                // Abort rather than Close, since the channel may be faulted; client is null if
                // construction itself threw.
                client?.Abort();
                MessageBox.Show("Служба NTQV2/SharedDBН на указанном сервере не доступна.");
            }
        }

        private void butSelect_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void HostsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            // Select is usable only while a host is selected.
            butSelect.IsEnabled = HostsList.SelectedItem != null;
        }
    }
}
