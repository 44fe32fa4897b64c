/*
 * Reads which panel a vehicle uses. Load takes the Panel entry of a vehicle file (the format that
 * Data.Read parses) as the original cab panel. The dedicated panel that PanelMaker publishes is
 * named, relative to the vehicle's folder, in a settings file beside the vehicle.
 */
using System.IO;

internal sealed class VehiclePanelDefinition {
    /// <summary>
    /// Full path of the panel file that the vehicle file names.
    /// </summary>
    internal string OriginalPanel { get; private set; }

    /// <summary>
    /// Throws InvalidDataException for a file that is not a vehicle file or names no panel. With
    /// strict, the vehicle must also pass Data.Valid, as the library lists it.
    /// </summary>
    internal static VehiclePanelDefinition Load(string path, bool strict) {
        string full = Path.GetFullPath(path);
        Data car = Data.Read(Path.GetDirectoryName(full), full);
        if (car == null || car.Kind != "vehicle") throw new InvalidDataException("車両ファイルを読み込めません。");
        if (strict && !car.Valid()) throw new InvalidDataException("車両ファイルの参照先を確認してください。");
        string panel = car.Get("Panel");
        if (panel == "") throw new InvalidDataException("車両ファイルにパネルの指定がありません。");
        return new VehiclePanelDefinition { OriginalPanel = Resolve(full, panel) };
    }

    internal static string SettingsPath(string car) {
        return car + ".panelview";
    }

    /// <summary>
    /// Returns the full path that the settings file names, or "" when there is no such file or it
    /// is empty. Whether the panel itself exists is left to the caller.
    /// </summary>
    internal static string ReadDedicatedPanel(string car) {
        string settings = SettingsPath(car);
        if (!File.Exists(settings)) return "";
        string value = File.ReadAllText(settings).Trim().Trim('"');
        return value == "" ? "" : Resolve(car, value);
    }

    /// <summary>
    /// Vehicle files write folders with backslashes; both separators are read as this system's.
    /// </summary>
    static string Resolve(string file, string value) {
        string relative = value.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), relative));
    }
}
