using System.Text.Json;

namespace LorbeNo;

/// <summary>
/// The user's saved choices. A field missing from the file takes its default here.
/// </summary>
public sealed record AppSettings(string Server = "", string Stun = "", string Encoder = "auto", string Quality = "smooth")
{
    // 利用者ごとの設定なので、実行ファイルの隣ではなく利用者のAppDataに置く。
    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorbeNo", "settings.json");

    public static AppSettings Load()
    {
        if (!File.Exists(FilePath)) return new AppSettings();
        // A file holding only JSON null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath))
            ?? throw new InvalidDataException("保存された設定が空です。");
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
