/*
 * A window that lists the patch files held on a remote server and lets the user search them,
 * delete or rename one, and create server folders. When the window loads and on Refresh, LoadFiles
 * downloads the JSON list into _allFiles, then ApplyFilter rebuilds _filteredFiles, which is the
 * grid's source. Typing in the search box re-runs only the local filter, with no network call.
 * Each server action posts a small multipart form, shows the server's reply text when the status
 * is not a success, and on success reloads the whole list so the grid matches the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DPF_EGR_IMMO
{
    public partial class OnlinePatchManager : Window
    {
        /// <summary>
        /// Read once, when the type is initialized; the built-in address is used only when the
        /// variable is unset. Endpoint paths are appended by plain concatenation, so a trailing
        /// slash in the variable produces a double slash.
        /// </summary>
        private static readonly string ServerUrl =
    Environment.GetEnvironmentVariable("OBVELIA_SERVER_URL") ??
    "https://api.obvelia.example";

        /// <summary>
        /// Full list as last received from the server; only LoadFiles changes it.
        /// </summary>
        private readonly ObservableCollection<PatchFileItem> _allFiles
            = new();

        /// <summary>
        /// The rows actually shown; ApplyFilter always rebuilds it from scratch from _allFiles.
        /// </summary>
        private readonly ObservableCollection<PatchFileItem> _filteredFiles
            = new();

        public OnlinePatchManager()
        {
            InitializeComponent();

            // Because this is an observable collection, the Clear and Add calls in ApplyFilter
            // update the grid without reassigning ItemsSource.
            PatchGrid.ItemsSource =
                _filteredFiles;

            Loaded +=
                OnlinePatchManager_Loaded;
        }

        private async void OnlinePatchManager_Loaded(
            object sender,
            RoutedEventArgs e)
        {
            await LoadFiles();
        }

        private async Task LoadFiles()
        {
            try
            {
                using var http = new HttpClient();

                // GetStringAsync throws on a non-success status, so server errors end up in the
                // catch block below as well.
                string json =
                    await http.GetStringAsync(
                        ServerUrl +
                        "/api/patchmanager/files");

                // Case-insensitive matching maps JSON keys such as "Path" onto the lowercase
                // properties. A JSON body of null deserializes to null, which the check below
                // treats as an empty list.
                var items =
                    JsonSerializer
                        .Deserialize<
                            List<PatchFileItem>>(
                            json,
                            new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });

                // Cleared only after the download and parse have both succeeded, so a failed
                // refresh leaves the previous list and grid untouched.
                _allFiles.Clear();

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        _allFiles.Add(item);
                    }
                }

                // Re-applies the current search text, so a refresh keeps the user's filter.
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "ERRORE LETTURA PATCH SERVER:\n\n" +
                    ex.Message,
                    "PATCH MANAGER",
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Case-insensitive substring match on the full path. For example, a search of " AbC " is
        /// trimmed and lowered to "abc" and keeps "x/ABC/file.bin"; blank text keeps every item.
        /// </summary>
        private void ApplyFilter()
        {
            string text =
                SearchBox.Text
                    .Trim()
                    .ToLower();

            _filteredFiles.Clear();

            foreach (var item in _allFiles)
            {
                if (string.IsNullOrWhiteSpace(text) ||
                    item.path.ToLower().Contains(text))
                {
                    _filteredFiles.Add(item);
                }
            }
        }

        private void SearchBox_TextChanged(
            object sender,
            TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private async void Refresh_Click(
            object sender,
            RoutedEventArgs e)
        {
            await LoadFiles();
        }

        private async void Delete_Click(
    object sender,
    RoutedEventArgs e)
        {
            // Stops before any request when no row is selected.
            if (PatchGrid.SelectedItem
                is not PatchFileItem file)
            {
                MessageBox.Show(
                    "Seleziona una patch da eliminare",
                    "ZALNORIO SOLUTION");

                return;
            }

            // Only an explicit Yes continues; No or closing the dialog returns.
            var result =
                MessageBox.Show(
                    "Vuoi eliminare questa patch?\n\n" +
                    file.path,
                    "CONFERMA DELETE",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                using var http =
                    new HttpClient();

                using var form =
                    new MultipartFormDataContent();

                // The full server path of the selected item is the only field sent.
                form.Add(
                    new StringContent(file.path),
                    "path");

                var response =
                    await http.PostAsync(
                        ServerUrl +
                        "/api/patchmanager/delete",
                        form);

                // The body is read before the status check so the server's own error text can be
                // shown to the user.
                string msg =
                    await response.Content
                        .ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show(
                        msg,
                        "ERRORE DELETE");

                    return;
                }

                MessageBox.Show(
                    "ELEMENTO ELIMINATO",
                    "ZALNORIO SOLUTION");

                // Reloads instead of removing the row locally, so the grid reflects what the
                // server actually holds.
                await LoadFiles();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "ERRORE DELETE");
            }
        }
        private async void Rename_Click(
    object sender,
    RoutedEventArgs e)
        {
            if (PatchGrid.SelectedItem
                is not PatchFileItem file)
            {
                MessageBox.Show(
                    "Seleziona una patch da rinominare",
                    "ZALNORIO SOLUTION");

                return;
            }

            // Pre-filled with only the file-name part, e.g. "a/b/x.bin" shows "x.bin"; what the
            // user types is sent as newName, while oldPath carries the full original path.
            string newPath =
                Microsoft.VisualBasic.Interaction
                    .InputBox(
                        "Nuovo nome patch:",
                        "RENAME PATCH",
                        Path.GetFileName(file.path));

            // InputBox returns an empty string on Cancel, so cancelling and entering blank text
            // both end here without a request.
            if (string.IsNullOrWhiteSpace(newPath))
                return;

            try
            {
                using var http =
                    new HttpClient();

                using var form =
                    new MultipartFormDataContent();

                form.Add(
                    new StringContent(file.path),
                    "oldPath");

                form.Add(
                    new StringContent(newPath),
                    "newName");

                var response =
                    await http.PostAsync(
                        ServerUrl +
                        "/api/patchmanager/rename-file",
                        form);

                string msg =
                    await response.Content
                        .ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show(
                        msg,
                        "ERRORE RENAME");

                    return;
                }

                MessageBox.Show(
                    "PATCH RINOMINATA",
                    "ZALNORIO SOLUTION");

                await LoadFiles();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "ERRORE RENAME");
            }
        }
        private async void NewFolder_Click(
    object sender,
    RoutedEventArgs e)
        {
            // No default value; the typed path is sent to the server exactly as entered.
            string folder =
                Microsoft.VisualBasic.Interaction
                    .InputBox(
                        "Nuova cartella server:\n" +
                        "Esempio: FIAT ALFA LANCIA/DPF OFF",
                        "NEW FOLDER");

            if (string.IsNullOrWhiteSpace(folder))
                return;

            try
            {
                using var http =
                    new HttpClient();

                using var form =
                    new MultipartFormDataContent();

                form.Add(
                    new StringContent(folder),
                    "folder");

                var response =
                    await http.PostAsync(
                        ServerUrl +
                        "/api/patchmanager/create-folder",
                        form);

                string msg =
                    await response.Content
                        .ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show(
                        msg,
                        "ERRORE NEW FOLDER");

                    return;
                }

                MessageBox.Show(
                    "CARTELLA CREATA",
                    "ZALNORIO SOLUTION");

                // Reloads so that anything the server lists for the new folder appears in the
                // grid.
                await LoadFiles();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "ERRORE NEW FOLDER");
            }
        }
    }

    /// <summary>
    /// One entry of the server's JSON list; the lowercase property names are the ones matched
    /// during deserialization, and only path is read in this class.
    /// </summary>
    public class PatchFileItem
    {
        /// <summary>
        /// The empty default covers entries whose JSON lacks this field.
        /// </summary>
        public string path { get; set; } = "";
        public string modified { get; set; } = "";
        public long size { get; set; }
    }
}
