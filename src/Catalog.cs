using System.Text.Json;

namespace MelmeMex;

public class TweakDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Risk { get; set; } = "low";
    public bool Admin { get; set; }
    public bool Recommended { get; set; }
    public List<JsonElement> Operations { get; set; } = [];
}

/// <summary>
/// The tweak catalog: Web/catalog.json, the same file that the web page loads.
/// </summary>
public static class FullCatalog
{
    public static readonly List<TweakDefinition> All = JsonSerializer.Deserialize<List<TweakDefinition>>(Resources.Read("Web.catalog.json"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    public static TweakDefinition Get(string id) => All.FirstOrDefault(t => t.Id == id) ?? throw new ArgumentException("Unknown setting: " + id);
}

/// <summary>
/// The older window's own list (MainWindow): registry values under HKCU, bare paths.
/// </summary>
public static class Catalog
{
    static Setting Dword(string id, string path, string name, int value) => new(id, path, name, 4, Resources.Json(value));
    static Setting Text(string id, string path, string name, string value) => new(id, path, name, 1, Resources.Json(value));
    public static readonly Tweak[] All =
    [
        new("game", "Tryb gry Windows", "Gry", "Windows nadaje priorytet uruchomionej grze i wstrzymuje część zadań w tle.", "Działa po ponownym uruchomieniu gry.",
            [Dword("game.auto", @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1), Dword("game.allow", @"Software\Microsoft\GameBar", "AllowAutoGameMode", 1)]),
        new("capture", "Bez nagrywania w tle", "Gry", "Wyłącza przechwytywanie rozgrywki w tle, które zajmuje procesor graficzny i dysk.", "Ręczne zrzuty ekranu nadal działają.",
            [Dword("capture.dvr", @"System\GameConfigStore", "GameDVR_Enabled", 0), Dword("capture.app", @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0)]),
        new("transparency", "Bez przezroczystości", "Pulpit", "Wyłącza efekt przezroczystości paska zadań, menu Start i okien.", "Zmiana widoczna od razu.",
            [Dword("transparency.enable", @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0)]),
        new("animations", "Mniej animacji", "Pulpit", "Wyłącza animacje paska zadań oraz minimalizowania i przywracania okien.", "Wymaga ponownego zalogowania.",
            [Dword("animations.taskbar", @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarAnimations", 0), Text("animations.minimize", @"Control Panel\Desktop\WindowMetrics", "MinAnimate", "0")]),
        new("menu", "Szybsze menu", "Pulpit", "Podmenu otwierają się bez opóźnienia zamiast po 400 ms.", "Wymaga ponownego zalogowania.",
            [Text("menu.delay", @"Control Panel\Desktop", "MenuShowDelay", "0")]),
        new("ads", "Bez identyfikatora reklamowego", "Prywatność", "Aplikacje nie dostają identyfikatora do personalizowania reklam.", "Liczba reklam się nie zmienia, są tylko mniej dopasowane.",
            [Dword("ads.id", @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0)]),
        new("extensions", "Widoczne rozszerzenia plików", "Prywatność", "Eksplorator pokazuje rozszerzenia, co ułatwia rozpoznanie podejrzanych plików.", "Zmiana widoczna po odświeżeniu okna.",
            [Dword("extensions.hide", @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "HideFileExt", 0)]),
        new("mouse", "Bez przyspieszenia wskaźnika", "Wejście", "Wyłącza opcję „Popraw precyzję wskaźnika”, więc ruch myszy przekłada się liniowo na ruch kursora.", "Wymaga ponownego zalogowania.",
            [Text("mouse.speed", @"Control Panel\Mouse", "MouseSpeed", "0"), Text("mouse.threshold1", @"Control Panel\Mouse", "MouseThreshold1", "0"), Text("mouse.threshold2", @"Control Panel\Mouse", "MouseThreshold2", "0")])
    ];
    /// <summary>
    /// The setting whose value is the active power plan.
    /// </summary>
    public static Setting Power(string guid) => Planner.System("powerPlan", "active", guid);
}
