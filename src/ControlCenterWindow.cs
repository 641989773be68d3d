/*
 * Stores the interface language in a small text file and looks up interface strings per language,
 * with Spanish as the fallback. It also hosts the web control panel in a maximized WPF window and
 * reads server settings from an embedded JSON resource. The window first shows a loading text.
 * Once its content has rendered, it builds a WebView2 profile, restricts browser features,
 * pre-grants the microphone to the panel origin, stores the admin token as a secure cookie and
 * navigates to the panel. The page talks back through plain-text web messages, and each navigation
 * result decides whether the page or an error text is shown.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

/// <summary>
/// The codes from Options are the only values Load returns or Save writes; any other value becomes
/// "es", and the Spanish table also backs every Text lookup.
/// </summary>
internal static class AppLanguage
{
    /// <summary>
    /// Builds a new array on each call, pairing each two-letter code with the language's own name;
    /// Load and Save check codes against it.
    /// </summary>
    public static AppLanguageOption[] Options() => new[]
    {
        new AppLanguageOption("es", "Español"),
        new AppLanguageOption("en", "English"),
        new AppLanguageOption("fr", "Français"),
        new AppLanguageOption("pt", "Português"),
        new AppLanguageOption("de", "Deutsch"),
        new AppLanguageOption("it", "Italiano"),
        new AppLanguageOption("ar", "العربية"),
        new AppLanguageOption("zh", "中文")
    };

    /// <summary>
    /// Returns the stored code, trimmed and lower-cased, when it is one of the Options codes. A
    /// file holding " EN" plus a newline gives "en", while a missing file, an unknown value such as
    /// "en-us", or a read error gives "es".
    /// </summary>
    public static string Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return "es";
            }
            var value = File.ReadAllText(path).Trim().ToLowerInvariant();
            return Options().Any(item => item.Code == value) ? value : "es";
        }
        catch
        {
            // Every exception ends here, so the caller always gets a valid code instead of an
            // exception.
            return "es";
        }
    }

    /// <summary>
    /// Writes the language only when it matches an Options code exactly; unlike Load, it does not
    /// trim or lower-case, so "EN" is stored as "es".
    /// </summary>
    public static void Save(string path, string language)
    {
        // Every exception is swallowed, so Save never reports whether the write happened.
        try
        {
            // Creates the parent folder when it doesn't exist yet, so the write can succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Options().Any(item => item.Code == language) ? language : "es");
        }
        catch
        {
        }
    }

    /// <summary>
    /// One string table per language, each with the same fourteen keys; the Spanish table is the
    /// fallback for Text, so every key used must exist there.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["es"] = new Dictionary<string, string>
        {
            ["window_title"] = "Activar Transport Live Control",
            ["title"] = "Activa tu central",
            ["subtitle"] = "Empieza con 15 días de prueba, todas las funciones y un vehículo.",
            ["language"] = "IDIOMA",
            ["company"] = "EMPRESA",
            ["email"] = "CORREO",
            ["company_placeholder"] = "Nombre de la empresa",
            ["email_placeholder"] = "Correo electrónico",
            ["start_trial"] = "INICIAR PRUEBA DE 15 DÍAS",
            ["activating"] = "ACTIVANDO...",
            ["terms"] = "Al continuar aceptas los términos y la política de privacidad de Brightlane Software.",
            ["validation"] = "Escribe el nombre de la empresa y un correo válido.",
            ["activation_error"] = "No se pudo activar. Comprueba la conexión a Internet.",
            ["connection_error"] = "No se pudo conectar con el servidor. Comprueba Internet y vuelve a intentarlo."
        },
        ["en"] = new Dictionary<string, string>
        {
            ["window_title"] = "Activate Transport Live Control",
            ["title"] = "Activate your control center",
            ["subtitle"] = "Start with a 15-day trial, every feature and one vehicle.",
            ["language"] = "LANGUAGE",
            ["company"] = "COMPANY",
            ["email"] = "EMAIL",
            ["company_placeholder"] = "Company name",
            ["email_placeholder"] = "Email address",
            ["start_trial"] = "START 15-DAY TRIAL",
            ["activating"] = "ACTIVATING...",
            ["terms"] = "By continuing you accept Brightlane Software's terms and privacy policy.",
            ["validation"] = "Enter the company name and a valid email.",
            ["activation_error"] = "Could not activate. Check your Internet connection.",
            ["connection_error"] = "Could not connect to the server. Check Internet and try again."
        },
        ["fr"] = new Dictionary<string, string>
        {
            ["window_title"] = "Activer Transport Live Control",
            ["title"] = "Activez votre centrale",
            ["subtitle"] = "Commencez avec 15 jours d'essai, toutes les fonctions et un véhicule.",
            ["language"] = "LANGUE",
            ["company"] = "ENTREPRISE",
            ["email"] = "E-MAIL",
            ["company_placeholder"] = "Nom de l'entreprise",
            ["email_placeholder"] = "Adresse e-mail",
            ["start_trial"] = "DÉMARRER L'ESSAI DE 15 JOURS",
            ["activating"] = "ACTIVATION...",
            ["terms"] = "En continuant, vous acceptez les conditions et la politique de confidentialité de Brightlane Software.",
            ["validation"] = "Indiquez le nom de l'entreprise et un e-mail valide.",
            ["activation_error"] = "Activation impossible. Vérifiez la connexion Internet.",
            ["connection_error"] = "Connexion au serveur impossible. Vérifiez Internet et réessayez."
        },
        ["pt"] = new Dictionary<string, string>
        {
            ["window_title"] = "Ativar Transport Live Control",
            ["title"] = "Ative a sua central",
            ["subtitle"] = "Comece com 15 dias de teste, todas as funções e um veículo.",
            ["language"] = "IDIOMA",
            ["company"] = "EMPRESA",
            ["email"] = "EMAIL",
            ["company_placeholder"] = "Nome da empresa",
            ["email_placeholder"] = "Endereço de email",
            ["start_trial"] = "INICIAR TESTE DE 15 DIAS",
            ["activating"] = "A ATIVAR...",
            ["terms"] = "Ao continuar aceita os termos e a política de privacidade da Brightlane Software.",
            ["validation"] = "Introduza o nome da empresa e um email válido.",
            ["activation_error"] = "Não foi possível ativar. Verifique a ligação à Internet.",
            ["connection_error"] = "Não foi possível ligar ao servidor. Verifique a Internet e tente novamente."
        },
        ["de"] = new Dictionary<string, string>
        {
            ["window_title"] = "Transport Live Control aktivieren",
            ["title"] = "Ihre Zentrale aktivieren",
            ["subtitle"] = "Starten Sie mit 15 Tagen Testphase, allen Funktionen und einem Fahrzeug.",
            ["language"] = "SPRACHE",
            ["company"] = "UNTERNEHMEN",
            ["email"] = "E-MAIL",
            ["company_placeholder"] = "Unternehmensname",
            ["email_placeholder"] = "E-Mail-Adresse",
            ["start_trial"] = "15-TAGE-TEST STARTEN",
            ["activating"] = "AKTIVIERUNG...",
            ["terms"] = "Mit dem Fortfahren akzeptieren Sie die Bedingungen und Datenschutzrichtlinie von Brightlane Software.",
            ["validation"] = "Geben Sie den Unternehmensnamen und eine gültige E-Mail ein.",
            ["activation_error"] = "Aktivierung nicht möglich. Prüfen Sie die Internetverbindung.",
            ["connection_error"] = "Verbindung zum Server nicht möglich. Prüfen Sie Internet und versuchen Sie es erneut."
        },
        ["it"] = new Dictionary<string, string>
        {
            ["window_title"] = "Attiva Transport Live Control",
            ["title"] = "Attiva la tua centrale",
            ["subtitle"] = "Inizia con 15 giorni di prova, tutte le funzioni e un veicolo.",
            ["language"] = "LINGUA",
            ["company"] = "AZIENDA",
            ["email"] = "EMAIL",
            ["company_placeholder"] = "Nome azienda",
            ["email_placeholder"] = "Indirizzo email",
            ["start_trial"] = "INIZIA PROVA DI 15 GIORNI",
            ["activating"] = "ATTIVAZIONE...",
            ["terms"] = "Continuando accetti i termini e la politica sulla privacy di Brightlane Software.",
            ["validation"] = "Inserisci il nome dell'azienda e un'email valida.",
            ["activation_error"] = "Impossibile attivare. Controlla la connessione Internet.",
            ["connection_error"] = "Impossibile connettersi al server. Controlla Internet e riprova."
        },
        ["ar"] = new Dictionary<string, string>
        {
            ["window_title"] = "تفعيل Transport Live Control",
            ["title"] = "فعّل مركز التحكم",
            ["subtitle"] = "ابدأ بتجربة 15 يوما، كل المزايا ومركبة واحدة.",
            ["language"] = "اللغة",
            ["company"] = "الشركة",
            ["email"] = "البريد الإلكتروني",
            ["company_placeholder"] = "اسم الشركة",
            ["email_placeholder"] = "البريد الإلكتروني",
            ["start_trial"] = "بدء تجربة 15 يوما",
            ["activating"] = "جار التفعيل...",
            ["terms"] = "بالمتابعة فإنك تقبل شروط وسياسة خصوصية Brightlane Software.",
            ["validation"] = "اكتب اسم الشركة وبريدا إلكترونيا صحيحا.",
            ["activation_error"] = "تعذر التفعيل. تحقق من اتصال الإنترنت.",
            ["connection_error"] = "تعذر الاتصال بالخادم. تحقق من الإنترنت وحاول مرة أخرى."
        },
        ["zh"] = new Dictionary<string, string>
        {
            ["window_title"] = "激活 Transport Live Control",
            ["title"] = "激活您的控制中心",
            ["subtitle"] = "开始 15 天试用，包含全部功能和一辆车。",
            ["language"] = "语言",
            ["company"] = "公司",
            ["email"] = "邮箱",
            ["company_placeholder"] = "公司名称",
            ["email_placeholder"] = "邮箱地址",
            ["start_trial"] = "开始 15 天试用",
            ["activating"] = "正在激活...",
            ["terms"] = "继续即表示您接受 Brightlane Software 的条款和隐私政策。",
            ["validation"] = "请输入公司名称和有效邮箱。",
            ["activation_error"] = "无法激活。请检查互联网连接。",
            ["connection_error"] = "无法连接服务器。请检查互联网后重试。"
        }
    };

    /// <summary>
    /// Looks up the language's table, falling back to Spanish for an unknown code, then the key,
    /// falling back to the Spanish entry. Text("xx", "title") returns the Spanish title, and a key
    /// missing from the Spanish table throws KeyNotFoundException.
    /// </summary>
    public static string Text(string language, string key)
    {
        var values = Texts.TryGetValue(language, out var result) ? result : Texts["es"];
        return values.TryGetValue(key, out var text) ? text : Texts["es"][key];
    }
}

/// <summary>
/// A maximized window that shows a loading text until the embedded browser has loaded the panel
/// page, and switches back to that text with an error message if setup or navigation fails.
/// </summary>
internal sealed class ControlCenterWindow : Window
{
    private readonly WebView2 browser;
    private readonly TextBlock loadingMessage;
    /// <summary>
    /// Folder for the browser profile; its parent folder also receives the microphone-error.txt and
    /// webview-error.txt logs.
    /// </summary>
    private readonly string browserDataFolder;
    private readonly string panelUrl;
    /// <summary>
    /// Value of the tlc_admin cookie, set for the panel host before the first navigation.
    /// </summary>
    private readonly string adminToken;

    /// <summary>
    /// Set when the window closes and never reset, since a closed WPF window cannot be shown again.
    /// </summary>
    public bool IsDisposed { get; private set; }

    public ControlCenterWindow(string browserDataFolder, string panelUrl, string adminToken)
    {
        this.browserDataFolder = browserDataFolder;
        this.panelUrl = panelUrl;
        this.adminToken = adminToken;
        Title = "Transport Live Control";
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        MinWidth = 1050;
        MinHeight = 680;
        // The dark color (7, 9, 11) is repeated as the browser's default background, so the area
        // keeps the same color before and after the page paints.
        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(7, 9, 11));

        var root = new Grid();
        loadingMessage = new TextBlock
        {
            Text = "Iniciando Transport Live Control...",
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 224, 228)),
            FontSize = 18,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Starts hidden and shares the grid cell with the loading text; NavigationCompleted
        // reveals it only after a successful load.
        browser = new WebView2
        {
            Visibility = System.Windows.Visibility.Hidden,
            DefaultBackgroundColor = System.Drawing.Color.FromArgb(7, 9, 11)
        };
        // Children added later draw on top, so the browser covers the text once it is visible.
        root.Children.Add(loadingMessage);
        root.Children.Add(browser);
        Content = root;

        // Browser setup waits until the window content has rendered; InitializeBrowser catches its
        // own setup errors, so this async handler doesn't raise them.
        ContentRendered += async (_, _) => await InitializeBrowser();
        Closed += (_, _) => IsDisposed = true;
    }

    /// <summary>
    /// Creates the profile folder and environment, disables browser extras, installs the
    /// permission, message and navigation handlers, and stores the admin cookie. Only then does it
    /// navigate, so the first request carries the cookie and its result reaches the handler.
    /// </summary>
    private async Task InitializeBrowser()
    {
        try
        {
            Directory.CreateDirectory(browserDataFolder);
            // A null first argument uses the installed WebView2 runtime; the second keeps cookies,
            // cache and permission state in browserDataFolder, so they last between runs.
            var environment = await CoreWebView2Environment.CreateAsync(null, browserDataFolder);
            await browser.EnsureCoreWebView2Async(environment);
            // Turns off developer tools and the default right-click menu for the hosted page.
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Pre-grants the microphone for the panel origin; the handler below allows microphone
            // prompts from that origin alone and leaves other pages to the default prompt.
            await browser.CoreWebView2.Profile.SetPermissionStateAsync(
                CoreWebView2PermissionKind.Microphone, panelUrl, CoreWebView2PermissionState.Allow);
            browser.CoreWebView2.PermissionRequested += (_, eventArgs) =>
            {
                // GetLeftPart(UriPartial.Authority) keeps scheme, host and port. A request from
                // any path on the panel origin therefore matches, while another host, another
                // port, or http instead of https does not and keeps its default state.
                if (eventArgs.PermissionKind == CoreWebView2PermissionKind.Microphone &&
                    new Uri(eventArgs.Uri).GetLeftPart(UriPartial.Authority) == new Uri(panelUrl).GetLeftPart(UriPartial.Authority))
                    eventArgs.State = CoreWebView2PermissionState.Allow;
            };
            // Handles three plain-text commands sent by the page; any other string does nothing.
            browser.CoreWebView2.WebMessageReceived += (_, eventArgs) =>
            {
                var message = eventArgs.TryGetWebMessageAsString();
                if (message == "close-program")
                {
                    // Closing raises the Closed handler, which sets IsDisposed.
                    Close();
                }
                if (message == "open-microphone-settings")
                {
                    // Opens the Windows microphone privacy page through the shell, which resolves
                    // the ms-settings: scheme.
                    Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });
                }
                if (message.StartsWith("microphone-error|", StringComparison.Ordinal))
                {
                    // Overwrites microphone-error.txt beside the profile folder with a local ISO
                    // 8601 timestamp line followed by the whole message, prefix included, so only
                    // the latest error is kept.
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(browserDataFolder)!, "microphone-error.txt"),
                        $"{DateTime.Now:O}{Environment.NewLine}{message}");
                }
            };
            var uri = new Uri(panelUrl);
            // A host-only cookie for the panel's host and every path, added before navigation so
            // the first page request already sends it.
            var cookie = browser.CoreWebView2.CookieManager.CreateCookie("tlc_admin", adminToken, uri.Host, "/");
            // HttpOnly hides the cookie from page script, Secure limits it to HTTPS requests, and
            // Strict SameSite keeps it off requests started from other sites.
            cookie.IsHttpOnly = true;
            cookie.IsSecure = true;
            cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict;
            browser.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
            // Also fires for later navigations inside the page, so a later failure swaps the page
            // for the error text and a later success shows the browser again.
            browser.NavigationCompleted += (_, eventArgs) =>
            {
                if (eventArgs.IsSuccess)
                {
                    browser.Visibility = System.Windows.Visibility.Visible;
                    loadingMessage.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // The WebErrorStatus enum name is shown inside the message.
                    ShowBrowserError($"No se pudo abrir el panel ({eventArgs.WebErrorStatus}).");
                }
            };
            browser.CoreWebView2.Navigate(panelUrl);
        }
        catch (Exception error)
        {
            // Any exception during setup lands here, for example a missing WebView2 runtime. The
            // user sees a general message, and the details go to webview-error.txt beside the
            // profile folder.
            ShowBrowserError("No se pudo iniciar la interfaz del programa.");
            // A failing log write is swallowed so it cannot replace the message already shown.
            try
            {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(browserDataFolder)!, "webview-error.txt"), error.ToString());
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Collapses the browser so the text underneath becomes visible, and adds an instruction to
    /// restart the program; a later successful navigation reverses both.
    /// </summary>
    private void ShowBrowserError(string message)
    {
        browser.Visibility = System.Windows.Visibility.Collapsed;
        loadingMessage.Text = message + "\n\nCierra el programa y vuelve a abrirlo.";
        loadingMessage.TextAlignment = System.Windows.TextAlignment.Center;
        loadingMessage.Visibility = System.Windows.Visibility.Visible;
    }
}

/// <summary>
/// Server connection settings read from a JSON file embedded in the executable; properties missing
/// from the JSON keep their empty-string defaults.
/// </summary>
internal sealed class CloudConfig
{
    public string PublicUrl { get; set; } = "";
    public string AdminToken { get; set; } = "";

    /// <summary>
    /// Picks the first manifest resource whose name ends with cloud-config.json, ignoring case, so
    /// any namespace prefix in front of it doesn't matter; First throws InvalidOperationException
    /// when no such resource exists.
    /// </summary>
    public static CloudConfig Load()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var name = assembly.GetManifestResourceNames()
            .First(name => name.EndsWith("cloud-config.json", StringComparison.OrdinalIgnoreCase));
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("No se encontró la configuración del servidor.");
        // Property names match regardless of case, so "publicUrl" or "PUBLICURL" both fill
        // PublicUrl; a JSON null literal deserializes to null and raises the invalid-configuration
        // error.
        return JsonSerializer.Deserialize<CloudConfig>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("La configuración del servidor no es válida.");
    }
}
