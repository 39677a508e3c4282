using System.Globalization;

namespace MiteTec.Agent.Core;

/// <summary>
/// The words the program shows on the laptop itself — the title bar, the menu, the
/// dialogs the program shows: not the words the server sends.
///
/// The language chosen on this program is remembered, so the next time the program opens
/// it comes up in the same language. Until a language has been chosen — first start — the
/// system language decides, and English is the fallback.
/// </summary>
public static class ProgramTexts
{
    /// <summary>
    /// Two-letter ISO codes. This list gates the saved file, Save and the Windows fallback. A new
    /// language also needs a dictionary below and a case in Get.
    /// </summary>
    private static readonly string[] Supported = ["ar", "en", "de"];

    /// <summary>
    /// Set from the Windows language when the class is first used. Load may then replace it with
    /// the saved choice.
    /// </summary>
    public static string Language { get; private set; } = FromWindows();

    public static void Load(AgentPaths paths)
    {
        try
        {
            // The file holds only the bare code, such as "de".
            var file = Path.Combine(paths.DataFolder, "language.txt");
            var saved = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            // Compared exactly after trimming. "AR" or an unsupported code is ignored, and the
            // current language stays.
            if (Supported.Contains(saved)) Language = saved;
        }
        catch (Exception)
        {
            // ignored : sans fichier, la langue de Windows décide
        }
    }

    public static void Save(AgentPaths paths, string iso)
    {
        // An unsupported code changes neither the language nor the file.
        if (!Supported.Contains(iso)) return;
        // Set before the write, so this session switches even when the file cannot be written.
        Language = iso;
        try
        {
            File.WriteAllText(Path.Combine(paths.DataFolder, "language.txt"), iso);
        }
        catch (Exception)
        {
            // ignored : le programme continue, il demandera la prochaine fois
        }
    }

    /// <summary>
    /// Only the languages this program has every word for. A language Windows runs in but
    /// this program does not carry falls back to English.
    /// </summary>
    private static string FromWindows()
    {
        // The two-letter name drops the region, so de-AT and de-CH both give "de".
        var iso = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Supported.Contains(iso) ? iso : "en";
    }

    /// <summary>
    /// The three dictionaries must hold the same keys. Get indexes them directly, so a key missing
    /// from one throws KeyNotFoundException only while that language is active.
    /// </summary>
    private static readonly Dictionary<string, string> Arabic = new()
    {
        ["menu_program"] = "البرنامج",
        ["menu_settings"] = "الإعدادات",
        ["menu_language"] = "اللغة",
        ["menu_updates"] = "البحث عن تحديثات",
        ["menu_exit"] = "خروج",
        ["menu_help"] = "مساعدة",
        ["menu_help_open"] = "المساعدة",
        ["menu_about"] = "عن MiteTec",
        ["menu_company"] = "الشركة",
        ["menu_website"] = "الموقع الرسمي",
        ["update_working"] = "جارٍ تحديث MiteTec إلى النسخة الجديدة…",
        ["update_none"] = "لديك آخر نسخة من MiteTec.",
        ["update_found"] = "نسخة جديدة متوفرة. أغلق البرنامج وافتحه من جديد ليتحدّث تلقائياً.",
        ["update_offline"] = "تعذّر الاتصال بالخادم للبحث عن تحديثات.",
        ["webview_ask"] = "يحتاج MiteTec إلى مكوّن مجاني من مايكروسوفت اسمه WebView2، وهو غير موجود على هذا الجهاز.\n\nاضغط «نعم» لفتح رابط التحميل من مايكروسوفت، ثبّته (دقيقة واحدة)، ثم شغّل MiteTec من جديد.\n\nالرابط: go.microsoft.com/fwlink/p/?LinkId=2124703",
        ["not_extracted"] = "يجب فك ضغط الملف أولاً.\n\nاضغط بالزر الأيمن على MiteTec.zip ← «استخراج الكل» (Extract All)، ثم شغّل MiteTec.exe من المجلد الجديد.",
        ["old_windows"] = "يعمل MiteTec على Windows 10 و Windows 11 فقط.",
        ["already_open"] = "MiteTec مفتوح بالفعل على هذا الجهاز.",
        ["close_running"] = "الفحص لم ينتهِ بعد.\n\nهل تريد إغلاق البرنامج؟ ما فُحص حتى الآن يبقى في الحساب، والفحص يُسجّل كملغى.",
    };

    private static readonly Dictionary<string, string> German = new()
    {
        ["menu_program"] = "Programm",
        ["menu_settings"] = "Einstellungen",
        ["menu_language"] = "Sprache",
        ["menu_updates"] = "Nach Updates suchen",
        ["menu_exit"] = "Beenden",
        ["menu_help"] = "Hilfe",
        ["menu_help_open"] = "Hilfe",
        ["menu_about"] = "Über MiteTec",
        ["menu_company"] = "Unternehmen",
        ["menu_website"] = "Offizielle Website",
        ["update_working"] = "MiteTec wird auf die neue Version aktualisiert…",
        ["update_none"] = "Sie haben die neueste Version von MiteTec.",
        ["update_found"] = "Eine neue Version ist verfügbar. Programm schließen und neu öffnen: es aktualisiert sich selbst.",
        ["update_offline"] = "Der Server war für die Update-Suche nicht erreichbar.",
        ["webview_ask"] = "MiteTec braucht die kostenlose Microsoft-Komponente WebView2, die auf diesem Laptop fehlt.\n\nDrücke „Ja“, um den Download von Microsoft zu öffnen, installiere sie (eine Minute) und starte MiteTec dann neu.\n\nLink: go.microsoft.com/fwlink/p/?LinkId=2124703",
        ["not_extracted"] = "Bitte die ZIP-Datei zuerst entpacken.\n\nRechtsklick auf MiteTec.zip → „Alle extrahieren“, dann MiteTec.exe im neuen Ordner starten.",
        ["old_windows"] = "MiteTec läuft nur unter Windows 10 und Windows 11.",
        ["already_open"] = "MiteTec ist auf diesem Laptop bereits geöffnet.",
        ["close_running"] = "Die Prüfung ist noch nicht fertig.\n\nProgramm trotzdem schließen? Was schon geprüft wurde, bleibt im Konto; die Prüfung wird als abgebrochen gespeichert.",
    };

    private static readonly Dictionary<string, string> English = new()
    {
        ["menu_program"] = "Program",
        ["menu_settings"] = "Settings",
        ["menu_language"] = "Language",
        ["menu_updates"] = "Check for updates",
        ["menu_exit"] = "Exit",
        ["menu_help"] = "Help",
        ["menu_help_open"] = "Help",
        ["menu_about"] = "About MiteTec",
        ["menu_company"] = "Company",
        ["menu_website"] = "Official website",
        ["update_working"] = "Updating MiteTec to the new version…",
        ["update_none"] = "You have the latest version of MiteTec.",
        ["update_found"] = "A new version is available. Close the program and open it again: it updates itself.",
        ["update_offline"] = "The server could not be reached to look for updates.",
        ["webview_ask"] = "MiteTec needs a free Microsoft component called WebView2, which is missing on this laptop.\n\nPress Yes to open the download from Microsoft, install it (one minute), then start MiteTec again.\n\nLink: go.microsoft.com/fwlink/p/?LinkId=2124703",
        ["not_extracted"] = "Please extract the ZIP file first.\n\nRight-click MiteTec.zip → “Extract All”, then start MiteTec.exe from the new folder.",
        ["old_windows"] = "MiteTec runs on Windows 10 and Windows 11 only.",
        ["already_open"] = "MiteTec is already open on this laptop.",
        ["close_running"] = "The inspection is not finished.\n\nClose the program anyway? What was checked stays in the account; the inspection is saved as cancelled.",
    };

    /// <summary>
    /// Language only ever holds a Supported code, so the default arm serves "en".
    /// </summary>
    public static string Get(string key) => Language switch
    {
        "ar" => Arabic[key],
        "de" => German[key],
        _ => English[key],
    };

    /// <summary>
    /// Whether the chosen language is read from right to left — Arabic is the only one here
    /// that is.
    /// </summary>
    public static bool IsRightToLeft() => Language == "ar";
}
