/*
 * Shows the sign-in web page in a browser control and completes the flow by watching its
 * navigations. On load it opens the login URL built for port 58421. A navigation carrying an
 * authorization code is cancelled, the code is exchanged for a profile, and on success the window
 * closes with DialogResult true. A denial URL closes the window without a profile.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using QuanoRia.Models;
using QuanoRia.Services;

namespace QuanoRia
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Assigned only after a successful code exchange, just before DialogResult becomes true;
        /// it stays null in every other outcome.
        /// </summary>
        public UserProfile? AuthenticatedProfile { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();
            Loaded += LoginWindow_Loaded;
        }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                AuthBrowser.Navigate(PelsatroAuthService.GetWebLoginUrl(58421));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Giriş sayfası açılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                // Closing here leaves DialogResult unset, so the caller sees no successful login.
                Close();
            }
        }

        /// <summary>
        /// This is an async void handler, so e.Cancel must be set before the first await. Once the
        /// handler reaches the await, the browser acts on the event arguments as they stand.
        /// </summary>
        private async void AuthBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            string url = e.Uri?.ToString() ?? "";
            
            // Eğer bizim auth-service sayfalarından birine gidiyorsa loading overlay gizle
            if (url.Contains("authorize.php") || url.Contains("login.php"))
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }

            // This is a plain substring test, so "code=" anywhere in the URL triggers the exchange
            // path, even when the query holds no exact code key.
            if (url.Contains("code=")) // Success
            {
                e.Cancel = true;
                LoadingOverlay.Visibility = Visibility.Visible;

                try
                {
                    Uri uri = new Uri(url);
                    string? code = null;
                    if (!string.IsNullOrEmpty(uri.Query))
                    {
                        // For example, "?state=x&code=ab%20c" splits into "state=x" and
                        // "code=ab%20c". Splitting at the first '=' gives "ab%20c", which
                        // unescapes to "ab c".
                        var queryParams = uri.Query.TrimStart('?').Split('&');
                        foreach (var param in queryParams)
                        {
                            var pair = param.Split('=', 2);
                            if (pair.Length == 2 && pair[0] == "code")
                            {
                                code = Uri.UnescapeDataString(pair[1]);
                                break;
                            }
                        }
                    }

                    // A missing code or a null profile falls through to the warning below. After
                    // an exception, the user sees the error box and then that same warning.
                    if (!string.IsNullOrEmpty(code))
                    {
                        var profile = await PelsatroAuthService.ExchangeCodeForProfileAsync(code);
                        if (profile != null)
                        {
                            AuthenticatedProfile = profile;
                            DialogResult = true;
                            Close();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Kod doğrulanırken hata oluştu: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                System.Windows.MessageBox.Show("PelsatroID yetkilendirmesi doğrulanamadı.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The window stays open with the overlay hidden, so the user can try again on the
                // same page.
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
            else if (url.Contains("auth_denied")) // Cancel
            {
                e.Cancel = true;
                System.Windows.MessageBox.Show("Yetkilendirme iptal edildi.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false already closes a window shown with ShowDialog.
            DialogResult = false;
            Close();
        }
    }
}
