using MiteTec.Agent.Core;
using System.Drawing;
using System.Windows.Forms;

namespace MiteTec.Agent.Platform;

/// <summary>
/// The program menu above the page: settings with the language, updates and exit, and help. Every text
/// comes from ProgramTexts, so Refresh redraws it in the language just chosen.
/// </summary>
public sealed class ProgramMenu
{
	public static readonly Color Background = Color.FromArgb(0xF7, 0xF8, 0xFA);
	public static readonly Color Ink = Color.FromArgb(0x1F, 0x29, 0x37);
	public static readonly Color Line = Color.FromArgb(0xD9, 0xDE, 0xE5);

	// Each language is named in its own words, so it can be found whatever the menu is in.
	private static readonly (string Iso, string Name)[] Languages = [("ar", "العربية"), ("en", "English"), ("de", "Deutsch")];

	private readonly List<(ToolStripMenuItem Item, string Key)> _texts = new();
	private readonly List<(ToolStripMenuItem Item, string Iso)> _languages = new();

	public MenuStrip Strip { get; } = new() { BackColor = Background, ForeColor = Ink, Dock = DockStyle.Top };

	public ProgramMenu(Action<string> changeLanguage, Action<string> openHelp, Action checkUpdates, Action openWebsite, Action exit)
	{
		ToolStripMenuItem language = Item("menu_language", null);
		foreach ((string iso, string name) in Languages)
		{
			ToolStripMenuItem choice = new(name, null, (_, _) => changeLanguage(iso));
			_languages.Add((choice, iso));
			language.DropDownItems.Add(choice);
		}
		ToolStripMenuItem settings = Item("menu_settings", null);
		settings.DropDownItems.Add(language);
		ToolStripMenuItem program = Item("menu_program", null);
		program.DropDownItems.AddRange([settings, Item("menu_updates", checkUpdates), Item("menu_exit", exit)]);
		ToolStripMenuItem help = Item("menu_help", null);
		help.DropDownItems.AddRange([Item("menu_help_open", () => openHelp("help")), Item("menu_about", () => openHelp("about")),
			Item("menu_company", () => openHelp("company")), Item("menu_website", openWebsite)]);
		Strip.Items.AddRange([program, help]);
		Refresh();
	}

	private ToolStripMenuItem Item(string key, Action? click)
	{
		ToolStripMenuItem item = new();
		if (click != null) item.Click += (_, _) => click();
		_texts.Add((item, key));
		return item;
	}

	/// <summary>Reads every text again, turns the strip for Arabic and ticks the language in use.</summary>
	public void Refresh()
	{
		foreach ((ToolStripMenuItem item, string key) in _texts) item.Text = ProgramTexts.Get(key);
		foreach ((ToolStripMenuItem item, string iso) in _languages) item.Checked = iso == ProgramTexts.Language;
		Strip.RightToLeft = ProgramTexts.IsRightToLeft() ? RightToLeft.Yes : RightToLeft.No;
	}
}
