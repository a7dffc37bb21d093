// Stand-in for Unity Localization: a selected locale the host sets (default English, initialised).
namespace UnityEngine.Localization
{
    public struct LocaleIdentifier { public string Code; public LocaleIdentifier(string code) { Code = code; } }
    public class Locale { public LocaleIdentifier Identifier; public Locale(string code) { Identifier = new LocaleIdentifier(code); } }
}

namespace UnityEngine.Localization.Settings
{
    /// <summary>
    /// IsDone starts true here, whereas in Unity, initialisation finishes asynchronously.
    /// </summary>
    public class InitializationOperation { public bool IsDone = true; }
    public static class LocalizationSettings
    {
        public static InitializationOperation InitializationOperation = new InitializationOperation();
        public static Locale SelectedLocale = new Locale("en");
    }
}
