/*
 * Defines the data shapes and the activation dialog used to start a trial license: an incoming
 * position report and its stored record, the license kept on disk, the server's trial reply, and a
 * WPF window that collects a company name and an email. The window builds its controls in code and
 * takes its interface strings from AppLanguage.Text for the current language code. It refills
 * those strings whenever the language combo changes, saving the choice to the language file. The
 * button posts the form and the installation id to the public trial endpoint. On success it builds
 * a LicenseState from the reply, writes it to the license file, exposes it through
 * ActivatedLicense and closes with DialogResult true.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

/// <summary>
/// Incoming position report; speed, accuracy, battery and send time are nullable, so a sender may
/// leave them out.
/// </summary>
internal sealed record LocationInput(string BrowserDeviceId, double Latitude, double Longitude, double? SpeedKmh, double? Accuracy, int? Battery, DateTime? SentAt);

/// <summary>
/// Mutable record that joins a position with device, pairing, driver and vehicle details; strings
/// default to empty (VehicleType to "van"), so an unset record holds no null strings.
/// </summary>
internal sealed class LocationRecord
{
    public string DeviceId { get; set; } = "";
    public string BrowserDeviceId { get; set; } = "";
    public string PairCode { get; set; } = "";
    public string Phone { get; set; } = "";
    public string DriverName { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public string VehicleType { get; set; } = "van";
    public string Color { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? SpeedKmh { get; set; }
    public int MaxSpeedKmh { get; set; }
    public bool Speeding { get; set; }
    public double? Accuracy { get; set; }
    public int? Battery { get; set; }
    public DateTime SentAt { get; set; }
    public DateTime ReceivedAt { get; set; }
}

/// <summary>
/// License kept as JSON in the license file; the defaults describe a trial limited to one vehicle.
/// </summary>
internal sealed class LicenseState
{
    public string AccessToken { get; set; } = "";
    public string CompanyCode { get; set; } = "";
    public string Plan { get; set; } = "trial";
    public int VehicleLimit { get; set; } = 1;
    public DateTime? TrialEndsAt { get; set; }

    /// <summary>
    /// Returns null, which callers treat as "no license", when the file is missing, unreadable or
    /// not valid JSON, or when the token is under 32 characters. For example, a token of "abc"
    /// gives a length of 3, which fails the check. A null deserialization makes the comparison null
    /// &gt;= 32, which is false, so null is returned there too.
    /// </summary>
    public static LicenseState? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Case-insensitive matching lets both the PascalCase names written by Save and
            // camelCase keys bind to the properties.
            var loaded = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return loaded?.AccessToken.Length >= 32 ? loaded : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes to a sibling ".tmp" file, then moves it over the target with overwrite, so a failed
    /// write leaves the previous license file intact. Exceptions reach the caller, which in
    /// ActivateAsync is its catch block.
    /// </summary>
    public void Save(string path)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, true);
    }
}

/// <summary>
/// Shape of the trial endpoint's JSON reply; Ok false marks a refusal, with the reason in Error.
/// </summary>
internal sealed class TrialActivationResponse
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string CompanyCode { get; set; } = "";
    public string Plan { get; set; } = "trial";
    public int VehicleLimit { get; set; } = 1;
    public DateTime? TrialEndsAt { get; set; }
}

/// <summary>
/// Modal dialog that a caller shows and then reads ActivatedLicense from once the dialog result is
/// true.
/// </summary>
internal sealed class LicenseActivationWindow : Window
{
    private readonly string publicUrl;
    private readonly string installationId;
    private readonly string licenseFile;
    private readonly string languageFile;
    /// <summary>
    /// Not readonly, because the language combo replaces it at run time.
    /// </summary>
    private string languageCode;
    private readonly TextBox companyInput;
    private readonly TextBox emailInput;
    private readonly Button activateButton;
    private readonly TextBlock statusText;
    private readonly TextBlock brandText;
    private readonly TextBlock titleText;
    private readonly TextBlock subtitleText;
    private readonly TextBlock languageLabelText;
    private readonly TextBlock companyLabelText;
    private readonly TextBlock emailLabelText;
    private readonly TextBlock termsText;
    /// <summary>
    /// Stays null until an activation succeeds.
    /// </summary>
    public LicenseState? ActivatedLicense { get; private set; }

    public LicenseActivationWindow(string publicUrl, string installationId, string licenseFile, string languageFile)
    {
        this.publicUrl = publicUrl;
        this.installationId = installationId;
        this.licenseFile = licenseFile;
        this.languageFile = languageFile;
        // Loaded before any text is set, so the window title and the combo's initial selection use
        // the saved language.
        languageCode = AppLanguage.Load(languageFile);
        Title = AppLanguage.Text(languageCode, "window_title");
        Width = 520; Height = 670; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(7, 10, 13)); Foreground = Brushes.White;
        var root = new Grid { Margin = new Thickness(44) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        brandText = new TextBlock
        {
            Text = "TRANSPORT LIVE CONTROL",
            Foreground = new SolidColorBrush(Color.FromRgb(237, 43, 50)),
            FontWeight = FontWeights.Bold,
            FontSize = 15
        };
        root.Children.Add(brandText);
        var panel = new StackPanel { Margin = new Thickness(0, 42, 0, 0) }; Grid.SetRow(panel, 1);
        titleText = new TextBlock
        {
            FontSize = 34,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        };
        panel.Children.Add(titleText);
        subtitleText = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(164, 174, 183)),
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 30)
        };
        panel.Children.Add(subtitleText);
        var languageCombo = new ComboBox
        {
            Height = 40,
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 18),
            Background = new SolidColorBrush(Color.FromRgb(17, 23, 28)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(52, 63, 72)),
            BorderThickness = new Thickness(1),
            ItemsSource = AppLanguage.Options(),
            SelectedValuePath = "Code",
            DisplayMemberPath = "Name",
            SelectedValue = languageCode
        };
        // Labels start empty and get their text from ApplyLanguage at the end of the constructor.
        languageLabelText = CreateLabel("");
        panel.Children.Add(CreateField(languageLabelText, languageCombo));
        // Attached after SelectedValue is set in the initializer, so building the combo runs no
        // handler and does not re-save the language.
        languageCombo.SelectionChanged += (_, _) =>
        {
            // A cleared selection leaves the current language unchanged.
            if (languageCombo.SelectedValue is not string selected) return;
            languageCode = selected;
            AppLanguage.Save(languageFile, languageCode);
            ApplyLanguage();
        };
        // These Spanish tooltips are replaced by localized ones in ApplyLanguage.
        companyInput = CreateInput("Nombre de la empresa");
        emailInput = CreateInput("Correo electrónico");
        companyLabelText = CreateLabel("");
        emailLabelText = CreateLabel("");
        panel.Children.Add(CreateField(companyLabelText, companyInput));
        panel.Children.Add(CreateField(emailLabelText, emailInput));
        activateButton = new Button
        {
            Height = 48,
            Margin = new Thickness(0, 12, 0, 14),
            Background = new SolidColorBrush(Color.FromRgb(237, 43, 50)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Async event lambda; ActivateAsync catches its own network and parsing failures and shows
        // them in statusText.
        activateButton.Click += async (_, _) => await ActivateAsync();
        panel.Children.Add(activateButton);
        statusText = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(255, 118, 123)), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MinHeight = 44 };
        panel.Children.Add(statusText);
        termsText = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(115, 125, 134)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0)
        };
        panel.Children.Add(termsText);
        root.Children.Add(panel); Content = root;
        // Must run after every text control is assigned, because ApplyLanguage writes to all of
        // them.
        ApplyLanguage();
    }

    private static TextBox CreateInput(string placeholder) => new TextBox
    {
        Height = 44,
        FontSize = 15,
        Padding = new Thickness(12, 7, 12, 7),
        Background = new SolidColorBrush(Color.FromRgb(17, 23, 28)),
        Foreground = Brushes.White,
        BorderBrush = new SolidColorBrush(Color.FromRgb(52, 63, 72)),
        BorderThickness = new Thickness(1),
        ToolTip = placeholder
    };
    private static TextBlock CreateLabel(string text) => new TextBlock
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(164, 174, 183)),
        FontSize = 11,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 0, 0, 7)
    };

    private static StackPanel CreateField(TextBlock label, System.Windows.Controls.Control input) => new StackPanel { Margin = new Thickness(0, 0, 0, 18), Children = { label, input } };
    private void ApplyLanguage()
    {
        Title = AppLanguage.Text(languageCode, "window_title");
        // Only "ar" flips the layout to right-to-left; every other code stays left-to-right.
        FlowDirection = languageCode == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        brandText.Text = "TRANSPORT LIVE CONTROL";
        titleText.Text = AppLanguage.Text(languageCode, "title");
        subtitleText.Text = AppLanguage.Text(languageCode, "subtitle");
        languageLabelText.Text = AppLanguage.Text(languageCode, "language");
        companyLabelText.Text = AppLanguage.Text(languageCode, "company");
        emailLabelText.Text = AppLanguage.Text(languageCode, "email");
        activateButton.Content = AppLanguage.Text(languageCode, "start_trial");
        termsText.Text = AppLanguage.Text(languageCode, "terms");
        companyInput.ToolTip = AppLanguage.Text(languageCode, "company_placeholder");
        emailInput.ToolTip = AppLanguage.Text(languageCode, "email_placeholder");
    }

    /// <summary>
    /// Validates the form, posts it, and on a successful reply saves the license and closes the
    /// dialog; any failure leaves the window open with a message in statusText.
    /// </summary>
    private async Task ActivateAsync()
    {
        var company = companyInput.Text.Trim();
        var email = emailInput.Text.Trim();
        // Deliberately loose check: after trimming, the company needs at least 2 characters and
        // the email only an "@". For example, "A" with "x@y" is rejected, while "Acme" with "x@y"
        // passes.
        if (company.Length < 2 || !email.Contains('@'))
        {
            statusText.Text = AppLanguage.Text(languageCode, "validation");
            return;
        }
        // Disabling the button blocks a second submit while the request is in flight; the finally
        // block re-enables it and restores the label.
        activateButton.IsEnabled = false; activateButton.Content = AppLanguage.Text(languageCode, "activating"); statusText.Text = "";
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri(publicUrl + "/") };
            using var response = await client.PostAsJsonAsync("api/public/trial", new { company, email, installationId });
            // The body is parsed even on an error status, so a server-supplied Error can be shown.
            // A body that is not JSON throws and lands in the connection-error branch.
            var result = await response.Content.ReadFromJsonAsync<TrialActivationResponse>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (!response.IsSuccessStatusCode || result is null || !result.Ok)
            {
                // The localized generic message is used only when there is no parsed reply at all.
                statusText.Text = result?.Error ?? AppLanguage.Text(languageCode, "activation_error");
                return;
            }
            // The license is saved before the dialog closes, so the file exists by the time the
            // caller gets true from ShowDialog.
            ActivatedLicense = new LicenseState { AccessToken = result.AccessToken, CompanyCode = result.CompanyCode, Plan = result.Plan, VehicleLimit = result.VehicleLimit, TrialEndsAt = result.TrialEndsAt };
            ActivatedLicense.Save(licenseFile);
            DialogResult = true; Close();
        }
        catch { statusText.Text = AppLanguage.Text(languageCode, "connection_error"); }
        finally { activateButton.IsEnabled = true; activateButton.Content = AppLanguage.Text(languageCode, "start_trial"); }
    }
}

/// <summary>
/// Language choice for the combo: Code is the selected value and Name is the text shown.
/// </summary>
internal sealed record AppLanguageOption(string Code, string Name);
