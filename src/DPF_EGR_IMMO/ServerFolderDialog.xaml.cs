/*
 * Fetches a list of folder names from a remote API when the window loads, and shows them for the
 * user to pick one. The request is authenticated with a license string, read from the machine-wide
 * application data folder, and with a hardware ID. OK stores the chosen entry in SelectedFolder
 * and closes the window with DialogResult true. Cancel closes it with false. Any failure while
 * loading shows a message box and leaves the list empty.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

using System.IO;
using System.Collections.Generic;

namespace DPF_EGR_IMMO
{
    public partial class ServerFolderDialog : Window
    {
        /// <summary>
        /// Stays empty unless OK runs with an item selected, so read it only when ShowDialog
        /// returned true.
        /// </summary>
        public string SelectedFolder { get; private set; } = "";

        public ServerFolderDialog()
        {
            InitializeComponent();
            Loaded += ServerFolderDialog_Loaded;
        }

        /// <summary>
        /// Declared async void so the Loaded event can await the request, which is why every
        /// exception is caught inside: no caller exists to observe it.
        /// </summary>
        private async void ServerFolderDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var licensePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ObveLia",
                    "license.key");

                // Checked before reading so that a missing file yields this specific message.
                if (!File.Exists(licensePath))
                    throw new InvalidOperationException("File licenza non trovato.");

                string license = LicenseStorage.Read(licensePath);
                string hwid = HardwareId.Get();

                if (string.IsNullOrWhiteSpace(license) ||
                    string.IsNullOrWhiteSpace(hwid))
                    throw new InvalidOperationException("Licenza o HWID non valido.");

                using var http = new HttpClient();

                using var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    "https://api.patchhub.example/api/onlinepatch/folders");

                request.Headers.Add("X-ZALNORIO-License", license);
                request.Headers.Add("X-ZALNORIO-HWID", hwid);

                using var response = await http.SendAsync(request);

                // A non-success status throws HttpRequestException, which the catch below turns
                // into the error dialog.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();

                // The body must be a JSON array of strings: a literal null leaves the list blank,
                // and any other shape throws JsonException.
                var folders = JsonSerializer.Deserialize<List<string>>(json);

                FoldersList.ItemsSource = folders;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "ERRORE LETTURA CARTELLE SERVER:\n\n" + ex.Message,
                    "ZALNORIO SOLUTION");
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (FoldersList.SelectedItem == null)
            {
                MessageBox.Show("Seleziona una cartella", "ZALNORIO SOLUTION");
                return;
            }

            // Items are the deserialized strings, so ToString returns the folder name itself.
            SelectedFolder = FoldersList.SelectedItem.ToString()!;

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
